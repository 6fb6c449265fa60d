using LanviVo.Core.Interfaces;

namespace LanviVo.Core.Services;

/// <summary>
/// Returns the roots of all removable drives that are currently ready.
/// </summary>
public sealed class RemovableDrivesEnumerator : ISiblingVolumeEnumerator
{
    /// <summary>
    /// Ignores the given root and returns every ready removable drive, so callers may check
    /// unrelated drives.
    /// </summary>
    public IReadOnlyList<string> GetAllVolumeRootsOnSamePhysicalDisk(string anyVolumeRoot)
    {
        // Every removable, ready drive is treated as a possible sibling volume.
        return DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => d.Name)
            .ToList();
    }
}
