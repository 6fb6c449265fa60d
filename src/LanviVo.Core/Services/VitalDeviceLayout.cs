using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Core.Services;

/// <summary>
/// Vital lemez struktúra a kötet gyökerén: Windows alatt a startdir az A: létrehozása előtt
/// egy ikermeghajtón (pl. E:) is létezhet — ezért nem szabad csak a keresés kezdő útvonalát nézni.
/// </summary>
public static class VitalDeviceLayout
{
    /// <summary>
    /// Bármelyik ismert kötet gyökere (legacy <c>.startdir</c> kezdő útvonal) megadható; a gyökér lesz átadva.
    /// </summary>
    /// <remarks>
    /// <c>startdir\000</c> (<see cref="HasStartdir000AtRoot"/>) vagy <c>.data\vital.enc</c>
    /// (<see cref="HasVitalDataOrRegistrationAtRoot"/>) alapú felismertetés.
    /// </remarks>
    public static bool IsLanviVoVolumeAtRoot(string driveNameOrRoot)
        => HasStartdir000AtRoot(driveNameOrRoot) || HasVitalDataOrRegistrationAtRoot(driveNameOrRoot);

    /// <summary><c>startdir\000</c> mappa a kötet gyökerén.</summary>
    public static bool HasStartdir000AtRoot(string driveNameOrRoot)
    {
        if (string.IsNullOrWhiteSpace(driveNameOrRoot)) return false;
        var root = NormalizeDriveRoot(driveNameOrRoot);
        return Directory.Exists(Path.Combine(root, "startdir", "000"));
    }

    /// <summary><c>startdir</c> mappa a kötet gyökerén.</summary>
    public static bool HasStartdirAtRoot(string driveNameOrRoot)
    {
        if (string.IsNullOrWhiteSpace(driveNameOrRoot)) return false;
        var root = NormalizeDriveRoot(driveNameOrRoot);
        return Directory.Exists(Path.Combine(root, "startdir"));
    }

    /// <summary>Regisztráció nyoma (átvitelt követően az első mutatott kötet).</summary>
    public static bool HasVitalDataOrRegistrationAtRoot(string driveNameOrRoot)
    {
        if (string.IsNullOrWhiteSpace(driveNameOrRoot)) return false;
        var root = NormalizeDriveRoot(driveNameOrRoot);
        return File.Exists(Path.Combine(root, ".data", "vital.enc"));
    }

    /// <summary>
    /// Az ugyanazon fizikai lemez kötetei közül az első, amelynek gyökerén van <c>startdir</c>.
    /// </summary>
    public static string? ResolveRootHavingStartdir(
        string anyVolumeRoot,
        ISiblingVolumeEnumerator siblingVolumeEnumerator,
        ILogger? log = null)
    {
        // A blank root or a null enumerator yields null instead of an exception.
        if (string.IsNullOrWhiteSpace(anyVolumeRoot) || siblingVolumeEnumerator is null)
            return null;

        // Roots are compared after normalisation and case-insensitively, so "e:" and "E:\" are
        // checked only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in siblingVolumeEnumerator.GetAllVolumeRootsOnSamePhysicalDisk(anyVolumeRoot))
        {
            var n = NormalizeDriveRoot(root);
            // The first root in enumeration order that has startdir wins, so the result depends on
            // the enumerator's ordering.
            if (!seen.Add(n) || !HasStartdirAtRoot(n)) continue;

            if (log is not null)
                log.LogDebug("startdir a kötet gyökerén: {Root}", n);
            return n;
        }

        return null;
    }

    /// <summary>
    /// Removes whitespace and every trailing separator, then restores one separator on a bare drive
    /// letter: "E:\\" becomes "E:\", "E:" becomes "E:\", "E:\foo\" becomes "E:\foo".
    /// </summary>
    public static string NormalizeDriveRoot(string path)
    {
        // Trim trailing separator; if only "E:" remains, DriveInfo.Name is "E:\".
        var t = path.Trim();
        t = t.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Without the separator, "E:" would combine into a path relative to the current directory
        // on E: instead of its root.
        if (t.Length == 2 && t[1] == ':')
            t += Path.DirectorySeparatorChar;
        return t;
    }
}
