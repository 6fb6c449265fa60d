using LanviVo.Core.Models.Usb;

namespace LanviVo.Core.Interfaces;

/// <summary>
/// Service responsible for detecting USB drives with the required marker files.
/// Dispose to stop receiving DeviceChanged events for attached disks.
/// </summary>
public interface IUsbDetectionService : IDisposable
{
    event EventHandler<UsbDeviceChangedEventArgs>? DeviceChanged;
    IReadOnlyList<UsbDisk> GetAvailableDisks();
    bool IsSupported { get; }
}

public enum UsbStateChange
{
    Arrived,
    /// <summary>
    /// Removed may also arrive for a sibling volume on the same multi-volume disk.
    /// Removed ! be carefull !! on a Disk , with several logical volumes, arrive from a sibling volume from the same disk!
    /// </summary>
    Left
}

/// <summary>
/// Event arguments for USB device changes
/// </summary>
public class UsbDeviceChangedEventArgs : EventArgs
{
    public UsbDisk Disk { get; }
    /// <summary>
    /// Tells handlers which kind of change Disk went through, since DeviceChanged is raised both
    /// when drives are detected and when they are removed.
    /// </summary>
    public UsbStateChange State { get; }

    /// <summary>
    /// Both values are fixed here and the properties have no setters, so every handler of one
    /// raised event sees the same disk and state. The disk reference is stored as passed, without a
    /// null check or copy.
    /// </summary>
    public UsbDeviceChangedEventArgs(UsbDisk disk, UsbStateChange state)
    {
        Disk = disk;
        State = state;
    }
}
