using LanviVo.Core.Models.Usb;

namespace LanviVo.Core.Interfaces;

/// <summary>
/// Service responsible for detecting USB drives with the required marker files
/// </summary>
public interface IUsbDetectionService
{
    /// <summary>
    /// Scans for USB drives that have the required marker files
    /// </summary>
    /// <returns>List of detected USB disks with their information</returns>
    Task<List<UsbDisk>> ScanForUsbDrivesAsync();

    /// <summary>
    /// Validates if a specific drive path is a valid signed Vital USB drive
    /// </summary>
    /// <param name="drivePath">Path to the drive to validate</param>
    /// <returns>UsbDisk object if valid, null if not</returns>
    Task<UsbDisk?> ValidateUsbDriveAsync(string drivePath);

    /// <summary>
    /// Reads the vital data file from a USB drive
    /// </summary>
    /// <param name="drivePath">Path to the USB drive</param>
    /// <returns>Parsed vital data or null if not found/invalid</returns>
    Task<VitalDataFile?> ReadVitalDataFileAsync(string drivePath);

    /// <summary>
    /// Checks if USB drives are currently connected
    /// </summary>
    /// <returns>True if at least one valid Vital USB drive is connected</returns>
    Task<bool> HasValidUsbDrivesAsync();

    /// <summary>
    /// Event fired when USB drives are detected or removed
    /// </summary>
    event EventHandler<UsbDeviceChangedEventArgs>? UsbDeviceChanged;

    /// <summary>
    /// Starts monitoring USB drives for changes
    /// </summary>
    void StartMonitoring();

    /// <summary>
    /// Stops monitoring USB drives
    /// </summary>
    void StopMonitoring();
    
    /// <summary>
    /// Checks which programs from the USB drive exist in Downloads and launch links exist in AppData
    /// </summary>
    /// <param name="usbDriveLetter">USB drive letter to read program installer file from</param>
    /// <returns>List of program information for existing programs</returns>
    Task<List<ProgramInfo>> GetExistingProgramsAsync(string? usbDriveLetter = null);
}

/// <summary>
/// Event arguments for USB device changes
/// </summary>
public class UsbDeviceChangedEventArgs : EventArgs
{
    public UsbDisk Disk { get; }
    /// <summary>
    /// Tells handlers which kind of change Disk went through, since UsbDeviceChanged is raised both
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
