using System;
using System.Collections.Generic;
using LanviVo.Core.Models.Usb;

namespace LanviVo.Core.Interfaces
{
    /// <summary>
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
        /// <summary>
        /// Removed may also arrive for a sibling volume on the same multi-volume disk.
        /// </summary>
        Added,
        /// <summary>
        /// Removed ! be carefull !! on a Disk , with several logical volumes, arrive from a sibling volume from the same disk!
        /// </summary>
        Removed
    }
}
