/*
 * Turns WM_DEVICECHANGE window messages into DeviceChanged events for removable volumes that have
 * the VITAL layout checked by VitalDeviceLayout. The host passes each window message to
 * ProcessWindowMessage; a removal is raised at once with only its drive letter, while an arrival
 * starts a background scan that polls the drives until a matching volume is ready.
 * GetAvailableDisks applies the same filter on demand and returns every match.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Usb;
using LanviVo.Core.Services;

namespace LanviVo.Platform.Windows.Usb;

/// <summary>
/// USB detection using WM_DEVICECHANGE (broadcast to the invisible native host window).
/// Volume-arrival events are often received before the file system is mounted, so we retry
/// briefly with <see cref="DriveInfo"/>.
/// </summary>
public sealed class WindowsUsbDetectionService : IUsbDetectionService, IDisposable
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_VOLUME = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct DEV_BROADCAST_VOLUME
    {
        public int dbcv_size;
        public int dbcv_devicetype;
        public int dbcv_reserved;
        /// <summary>
        /// One bit per drive letter, bit 0 for A:, decoded by UnitMaskToDriveLetter.
        /// </summary>
        public int dbcv_unitmask;
        public short dbcv_flags;
    }

    private readonly ILogger<WindowsUsbDetectionService> _logger;

    public event EventHandler<UsbDeviceChangedEventArgs>? DeviceChanged;
    public bool IsSupported => true;

    public WindowsUsbDetectionService(ILogger<WindowsUsbDetectionService> logger)
    {
        _logger = logger;
    }

    public void ProcessWindowMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // A zero lParam carries no broadcast header to read, so such messages are skipped.
        if (msg != WM_DEVICECHANGE || lParam == nint.Zero)
            return;

        var vol = Marshal.PtrToStructure<DEV_BROADCAST_VOLUME>(lParam);
        if (vol.dbcv_devicetype != DBT_DEVTYP_VOLUME)
            return;

        // Only arrival and completed removal are handled; any other wParam code yields null and
        // the message is dropped.
        UsbStateChange? state = (int)wParam switch
        {
            DBT_DEVICEARRIVAL => UsbStateChange.Arrived,
            DBT_DEVICEREMOVECOMPLETE => UsbStateChange.Left,
            _ => null
        };

        if (state is null)
            return;

        var driveLetter = UnitMaskToDriveLetter(vol.dbcv_unitmask);
        _logger.LogInformation("USB volume {State}: {Drive}", state, driveLetter);

        if (state == UsbStateChange.Arrived)
        {
            // Volume can fire before ready; retry on thread pool (does not block the OS).
            _ = OnUsbVolumeArrivedWithRetriesAsync(driveLetter);
        }
        else
        {
            // The removal event only names the drive, e.g. "E:", with no label or sizes, and it is
            // raised whether or not that drive held a VITAL device.
            DeviceChanged?.Invoke(this, new UsbDeviceChangedEventArgs(
                new UsbDisk { Name = driveLetter },
                UsbStateChange.Left));
        }
    }

    /// <summary>
    /// Polls up to six times, 500 ms apart, so a volume gets about three seconds to mount. The
    /// first VITAL drive found is reported, which need not be the drive that triggered the message;
    /// exceptions are logged here because the caller discards this task.
    /// </summary>
    private async Task OnUsbVolumeArrivedWithRetriesAsync(string triggerDrive)
    {
        try
        {
            const int maxAttempts = 6;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                await Task.Delay(500);
                var disk = TryFindVitalDisk();
                if (disk is not null)
                {
                    _logger.LogInformation("VITAL device found on {Drive} (triggered by {Trigger})", disk.Name, triggerDrive);
                    // Raised on a thread-pool thread, unlike removal events, which fire on the
                    // thread that delivered the window message.
                    DeviceChanged?.Invoke(this, new UsbDeviceChangedEventArgs(disk, UsbStateChange.Arrived));
                    return;
                }
            }

            _logger.LogWarning(
                "No VITAL device found after {N} attempts (triggered by {Drive}). Expected startdir\\000 or .data\\vital.enc on a removable drive.",
                maxAttempts, triggerDrive);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "USB arrival scan failed (triggered by {Drive})", triggerDrive);
        }
    }

    /// <summary>
    /// Returns the first removable, ready drive with the VITAL layout, or null; scan errors are
    /// logged at debug level and also give null, so the retry loop keeps going.
    /// </summary>
    private UsbDisk? TryFindVitalDisk()
    {
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;
                if (!VitalDeviceLayout.IsLanviVoVolumeAtRoot(VitalDeviceLayout.NormalizeDriveRoot(drive.Name)))
                    continue;
                return new UsbDisk
                {
                    Name = drive.Name.TrimEnd('\\', '/'),
                    Volume = drive.VolumeLabel,
                    FreeSpace = (ulong)drive.TotalFreeSpace,
                    Size = (ulong)drive.TotalSize
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DriveInfo scan for VITAL device failed");
        }

        return null;
    }

    public IReadOnlyList<UsbDisk> GetAvailableDisks()
    {
        var result = new List<UsbDisk>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    continue;
                if (!VitalDeviceLayout.IsLanviVoVolumeAtRoot(VitalDeviceLayout.NormalizeDriveRoot(drive.Name)))
                    continue;
                result.Add(new UsbDisk
                {
                    Name = drive.Name.TrimEnd('\\', '/'),
                    Volume = drive.VolumeLabel,
                    FreeSpace = (ulong)drive.TotalFreeSpace,
                    Size = (ulong)drive.TotalSize
                });
            }
        }
        catch (Exception ex)
        {
            // On error, the drives matched before the failure are still returned.
            _logger.LogError(ex, "Error enumerating removable drives");
        }
        return result;
    }

    private static string UnitMaskToDriveLetter(int mask)
    {
        var idx = 0;
        // Shifts down to the lowest set bit, e.g. mask 0x10 (binary 10000) shifts four times and
        // gives "E:"; with several bits set, only the lowest letter is returned.
        while (idx < 26 && (mask & 1) == 0) { mask >>= 1; idx++; }
        // A zero mask, or one with no bit among the first 26, gives "?:".
        if (idx >= 26)
            return "?:";
        return $"{(char)('A' + idx)}:";
    }

    public void Dispose() { }
}
