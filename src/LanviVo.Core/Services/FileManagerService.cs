/*
 * Finds the device among removable drives and writes or verifies its encrypted serial file,
 * vital.enc, in a .data folder under a volume root. GetDeviceConnectionState picks the first ready
 * removable drive that has either the VITALMOBIL label with zero free space, or no label with free
 * space at or below a byte threshold. CompareDeviceSerialFileWithApi first checks the volumes the
 * injected enumerator reports for devicePath, then the remaining ready removable drives, comparing
 * file bytes exactly. CreateSerialFileToDevice writes the file those checks look for.
 */
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Core.Services;

public class FileManagerService
{
    private readonly ILogger<FileManagerService> _logger;
    private readonly ISiblingVolumeEnumerator _siblingVolumeEnumerator;

    public FileManagerService(
        ILogger<FileManagerService> logger,
        ISiblingVolumeEnumerator siblingVolumeEnumerator)
    {
        _logger = logger;
        _siblingVolumeEnumerator = siblingVolumeEnumerator;
    }

    /// <summary>
    /// Any exception while scanning is logged and reported as (null, false), the same result as
    /// finding no drive.
    /// </summary>
    public (string? DrivePath, bool HasDevice) GetDeviceConnectionState(double capacity = 4.224452608e+9)
    {
        try
        {
            var allDrives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady);

            // Returns on the first matching drive in DriveInfo order; later drives are not
            // examined.
            foreach (var d in allDrives)
            {
                // Check by volume label
                if (d.VolumeLabel == "VITALMOBIL" && d.TotalFreeSpace == 0)
                    return (d.Name, true);

                // Check by capacity
                if (string.IsNullOrEmpty(d.VolumeLabel) && d.TotalFreeSpace <= capacity)
                    return (d.Name, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning removable drives");
        }

        return (null, false);
    }

    public void CreateSerialFileToDevice(byte[] encryptedBytes, string devicePath)
    {
        var dataDir = Path.Combine(devicePath, ".data");
        Directory.CreateDirectory(dataDir);

        var filePath = Path.Combine(dataDir, "vital.enc");
        // WriteAllBytes overwrites an existing vital.enc.
        File.WriteAllBytes(filePath, encryptedBytes);
        _logger.LogInformation("Serial file written to {Path}", filePath);
    }

    /// <summary>
    /// Verifies that the expected encrypted license file exists on a volume
    /// that shares the same physical disk as <paramref name="devicePath"/>,
    /// falling back to a scan of all ready removable drives.
    /// </summary>
    public bool CompareDeviceSerialFileWithApi(byte[] encryptedBytes, string devicePath)
    {
        var roots = new List<string>();

        void AddUnique(string? drive)
        {
            if (string.IsNullOrEmpty(drive))
                return;
            if (roots.Any(r => string.Equals(r, drive, StringComparison.OrdinalIgnoreCase)))
                return;
            roots.Add(drive);
        }

        // Roots are normalized and deduplicated ignoring case, so a root reported twice is checked
        // once; the same list later lets the fallback scan skip drives already checked.
        foreach (var root in _siblingVolumeEnumerator.GetAllVolumeRootsOnSamePhysicalDisk(devicePath))
            AddUnique(VitalDeviceLayout.NormalizeDriveRoot(root));

        foreach (var root in roots)
        {
            if (TryReadMatchingVitalEnc(encryptedBytes, root))
                return true;
        }

        // Only this fallback is guarded. Errors from the enumerator or from reading a sibling
        // volume's file propagate to the caller.
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.Removable || !d.IsReady)
                    continue;

                var root = VitalDeviceLayout.NormalizeDriveRoot(d.Name);
                if (string.IsNullOrEmpty(root))
                    continue;
                if (roots.Any(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase)))
                    continue;
                roots.Add(root);

                if (TryReadMatchingVitalEnc(encryptedBytes, root))
                {
                    _logger.LogInformation(
                        "vital.enc matched on removable {Root} (sibling set miss, full-removable scan)",
                        root);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Fallback removable drive scan for vital.enc failed");
        }

        return false;
    }

    private bool TryReadMatchingVitalEnc(byte[] expected, string normalizedRoot)
    {
        var filePath = Path.Combine(normalizedRoot, ".data", "vital.enc");
        if (!File.Exists(filePath))
        {
            _logger.LogDebug("vital.enc not on {File}", filePath);
            return false;
        }

        var actual = File.ReadAllBytes(filePath);
        // The match is byte-for-byte, so a file of a different length never matches.
        if (!actual.AsSpan().SequenceEqual(expected))
            return false;

        _logger.LogInformation("vital.enc matched on volume root {Root}", normalizedRoot);
        return true;
    }
}
