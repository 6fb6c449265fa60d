using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Usb;

namespace LanviVo.Core.Services;

/// <summary>
/// <see cref="IUsbDetectionService"/> stub for hosts without a
/// platform-specific volume-change listener. Reports no support and no disks.
/// </summary>
public sealed class NoOpUsbDetectionService : IUsbDetectionService
{
    /// <summary>
    /// Subscriptions are ignored, so handlers are never called.
    /// </summary>
    public event EventHandler<UsbDeviceChangedEventArgs>? DeviceChanged
    {
        add { }
        remove { }
    }

    public bool IsSupported => false;

    public IReadOnlyList<UsbDisk> GetAvailableDisks() => Array.Empty<UsbDisk>();

    public void Dispose()
    {
        // no resources
    }
}
