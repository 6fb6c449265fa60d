using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Core.Services;

/// <summary>
/// Service for downloading and uploading packages to VITAL devices over USB.
/// Handles the full flow: download ZIP from API, extract, delete old package 000/texts, copy to USB.
/// </summary>
public class UploadService
{
    private readonly ApiService _apiService;
    private readonly CommonService _commonService;
    private readonly IZipExtractor _zipExtractor;
    private readonly ISiblingVolumeEnumerator _siblingVolumeEnumerator;
    private readonly ILocalizationService _loc;
    private readonly ILogger<UploadService> _logger;

    public UploadService(
        ApiService apiService,
        CommonService commonService,
        IZipExtractor zipExtractor,
        ISiblingVolumeEnumerator siblingVolumeEnumerator,
        ILocalizationService localizationService,
        ILogger<UploadService> logger)
    {
        _apiService = apiService;
        _commonService = commonService;
        _zipExtractor = zipExtractor;
        _siblingVolumeEnumerator = siblingVolumeEnumerator;
        _loc = localizationService;
        _logger = logger;
    }

    private string L(string key) => _loc.GetString(key);

    /// <summary>
    /// Upload a program/package to a connected VITAL device via USB cable.
    /// Full flow:
    /// 1. Download ZIP from the API
    /// 2. Extract to temp directory
    /// 3. Locate a volume whose root contains startdir
    /// 4. Clear the 000 and texts package subfolders under startdir
    /// 5. Copy extracted files over (recursive)
    /// 6. Mark device as up-to-date
    /// 7. Cleanup temp
    /// </summary>
    public async Task UploadPackageToUsbAsync(
        int packageId,
        int deviceId,
        string serialNumber,
        string usbDrivePath,
        IProgress<UploadProgress> progress,
        CancellationToken ct = default)
    {
        progress.Report(new UploadProgress(0.1, L("UploadProgressDownloading")));

        // Step 1: Download the package ZIP from API
        var zipData = await DownloadPackageZipAsync(packageId, ct);
        _logger.LogInformation("Downloaded {Bytes} bytes for package {Id}", zipData.Length, packageId);

        // Step 2: Create temp directory and extract
        var tempDir = Path.Combine(Path.GetTempPath(), "LanviVo", $"pkg_{packageId}_{DateTime.Now:yyyyMMddHHmmss}");
        Directory.CreateDirectory(tempDir);

        var zipPath = Path.Combine(tempDir, "package.zip");
        // Everything after the temp folder exists runs inside this try, so the downloaded archive
        // and extracted files are removed on success, failure and cancellation alike.
        try
        {
            progress.Report(new UploadProgress(0.25, L("UploadProgressSaving")));
            await File.WriteAllBytesAsync(zipPath, zipData, ct);

            progress.Report(new UploadProgress(0.4, L("UploadProgressExtracting")));
            var extractDir = Path.Combine(tempDir, "extracted");
            Directory.CreateDirectory(extractDir);

            // Extract with password (serial-based)
            ExtractPasswordProtectedZip(zipPath, extractDir, serialNumber);
            _logger.LogInformation("Extracted package to {Dir}", extractDir);

            // Step 3: Startdir root: could be a parent HD volume (not the data volume letter).
            var usbRoot = VitalDeviceLayout.ResolveRootHavingStartdir(usbDrivePath, _siblingVolumeEnumerator, _logger);
            if (usbRoot == null)
            {
                throw new InvalidOperationException(L("UploadErrorStartdirNotFound"));
            }

            var normConnected = VitalDeviceLayout.NormalizeDriveRoot(usbDrivePath);
            // Both roots are normalized and stripped of trailing separators before comparing, so
            // "E:" and "E:\" count as the same drive and only a real redirect is logged.
            if (!string.Equals(
                    VitalDeviceLayout.NormalizeDriveRoot(usbRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    normConnected.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    "Adatmásolási cél: {StartdirRoot} (a csatlakozott jel: {Connected})",
                    usbRoot,
                    usbDrivePath);
            }

            progress.Report(new UploadProgress(0.5, L("UploadProgressPreparingUsb")));

            // Old 000 and texts folders are deleted before copying so files missing from the new
            // package do not survive. If the copy then fails, the device is left without those
            // folders.
            DeleteStartdirPackageFoldersForUpload(usbRoot);

            progress.Report(new UploadProgress(0.6, L("UploadProgressCopyingUsb")));
            _commonService.CopyFilesRecursively(extractDir, Path.Combine(usbRoot, "startdir"));
            _logger.LogInformation("Files copied to startdir on {Root}", usbRoot);

            // Step 6: Mark device as up-to-date
            progress.Report(new UploadProgress(0.9, L("UploadProgressFinalizing")));
            // This is reached only after the copy succeeds; a failure inside it is only logged and
            // does not fail the upload.
            await MarkDeviceUpToDateAsync(deviceId);

            progress.Report(new UploadProgress(1.0, L("UploadComplete")));
            _logger.LogInformation("Upload completed successfully for package {Id}", packageId);
        }
        finally
        {
            // Cleanup temp
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clean up temp directory {Dir}", tempDir);
            }
        }
    }

    /// <summary>
    /// Returns the body only if it starts with the ZIP local-file header bytes "PK\x03\x04"; an
    /// empty body or any other content throws.
    /// </summary>
    private async Task<byte[]> DownloadPackageZipAsync(int packageId, CancellationToken ct)
    {
        _logger.LogInformation("Downloading ZIP for package {PackageId}", packageId);
        var zipData = await _apiService.DownloadPackageFileAsync(packageId, ct);

        if (zipData.Length == 0)
        {
            throw new InvalidOperationException(string.Format(L("UploadErrorNoZipFromServer"), packageId));
        }

        // Check if the response is a ZIP (starts with PK)
        if (zipData.Length >= 4 && zipData[0] == 0x50 && zipData[1] == 0x4B && zipData[2] == 0x03 && zipData[3] == 0x04)
        {
            return zipData; // It's a real ZIP
        }

        // Otherwise the server returned a text body, not a real ZIP
        var textResponse = System.Text.Encoding.UTF8.GetString(zipData, 0, Math.Min(zipData.Length, 200));
        _logger.LogError("Package {PackageId}: server did not return a ZIP file. First bytes: {Preview}", packageId, textResponse);
        throw new InvalidOperationException(string.Format(L("UploadErrorNotZipBody"), packageId, textResponse));
    }

    private async Task MarkDeviceUpToDateAsync(int deviceId)
    {
        try
        {
            await _apiService.Client.MakeuptodatedeviceAsync(deviceId, null, default);
            _logger.LogInformation("Device {DeviceId} marked as up to date", deviceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to mark device {DeviceId} as up to date", deviceId);
        }
    }

    // -- ZIP Extraction --

    private void ExtractPasswordProtectedZip(string zipPath, string outputDir, string password)
    {
        _logger.LogInformation("Extracting ZIP to {Dir} with serial-based password", outputDir);
        _zipExtractor.Extract(zipPath, outputDir, password);
    }

    /// <summary>
    /// Removes the old on-device <c>000</c> package and <c>texts</c> folders before copy.
    /// Vital devices use <c>startdir\000</c> and <c>startdir\texts</c>.
    /// </summary>
    private void DeleteStartdirPackageFoldersForUpload(string usbDriveRoot)
    {
        var normalizedRoot = VitalDeviceLayout.NormalizeDriveRoot(usbDriveRoot);
        var startDir = Path.Combine(normalizedRoot, "startdir");
        // A missing startdir is not an error: there is nothing to clear, and the copy step creates
        // the folder.
        if (!Directory.Exists(startDir))
        {
            _logger.LogDebug("No {StartDir} on {Root}, nothing to clear", startDir, normalizedRoot);
            return;
        }

        // Only these two subfolders are removed; any other content under startdir is kept and may
        // be overwritten by the copy.
        string[] namesToDelete = ["000", "texts"];
        foreach (var name in namesToDelete)
        {
            var path = Path.Combine(startDir, name);
            if (Directory.Exists(path))
            {
                _logger.LogInformation("Removing old package data: {Path}", path);
                Directory.Delete(path, recursive: true);
            }
        }
    }
}

/// <summary>Progress report for upload operations.</summary>
public record UploadProgress(double Percentage, string Status);
