/*
 * Runs the dashboard screen. It loads the user's devices from the API into Devices, keeps one
 * selected, and feeds that device's packages and programs into the two child panels. It also
 * tracks an attached USB disk and ties it to a device whose registration file matches the disk.
 * Messenger messages trigger list refreshes and USB state changes. Refreshes are serialized by a
 * semaphore, and a disk that was already attached is re-synced after each refresh, because disk
 * events can arrive before the list exists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Generated;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;
using Microsoft.Maui.ApplicationModel;

namespace LanviVo.Core.ViewModels;

public partial class DashboardViewModel : ObservableObject,
    IRecipient<DeviceUpdateAvailableMessage>,
    IRecipient<UsbConnectedMessage>,
    IRecipient<UsbDisconnectedMessage>,
    IRecipient<SelectedDeviceChangedMessage>,
    IRecipient<PackageUploadedMessage>
{
    private readonly UserService _userService;
    private readonly ApiService _apiService;
    private readonly DeviceService _deviceService;
    private readonly FileManagerService _fileManagerService;
    private readonly INavigationService _navigationService;
    private readonly IUsbDetectionService _usbDetectionService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger<DashboardViewModel> _logger;

    public string? UserName => _userService.UserName;
    /// <summary>
    /// Formats the localized template with UserName. UserName raises no change event of its own, so
    /// this is re-raised on culture change and by RefreshUserDisplay.
    /// </summary>
    public string UserDisplayLine => string.Format(
        _localizationService.GetString("UserNameFormat"),
        UserName);

    /// <summary>
    /// Besides updating ActivePackageDisplay, each change runs OnSelectedDeviceChanged, which
    /// pushes the device into DeviceService and reloads both panels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActivePackageDisplay))]
    private DeviceListItemViewModel? _selectedDevice;

    [ObservableProperty]
    private bool _isUsbConnected;

    [ObservableProperty]
    private string? _connectedDiskName;

    [ObservableProperty]
    private bool _isRefreshing;

    /// <summary>
    /// Serial of the device matched to the attached USB disk. It is null while no disk is attached
    /// or no match was found, and RefreshDevicesAsync uses it to re-mark the connected item in a
    /// rebuilt list.
    /// </summary>
    [ObservableProperty]
    private string? _connectedDeviceSerial;

    /// <summary>
    /// The device's Status field is what is shown as the active package.
    /// </summary>
    public string? ActivePackageName => SelectedDevice?.Status;

    /// <summary>
    /// Falls back to localized text when Status is null, empty or whitespace.
    /// </summary>
    public string ActivePackageDisplay =>
        string.IsNullOrWhiteSpace(ActivePackageName)
            ? _localizationService.GetString("NoActivePackage")
            : ActivePackageName!;

    public string ConnectedDiskDisplay =>
        string.IsNullOrWhiteSpace(ConnectedDiskName)
            ? _localizationService.GetString("UsbNotAttached")
            : (ConnectedDiskName ?? "");

    public ObservableCollection<DeviceListItemViewModel> Devices { get; } = [];
    public PackageManagementViewModel PackagePanel { get; }
    public ProgramCatalogViewModel ProgramCatalog { get; }

    /// <summary>
    /// Single-slot lock. RefreshDevicesAsync takes it with a zero timeout, so overlapping refresh
    /// requests are dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public DashboardViewModel(
        UserService userService,
        ApiService apiService,
        DeviceService deviceService,
        FileManagerService fileManagerService,
        INavigationService navigationService,
        PackageManagementViewModel packagePanel,
        ProgramCatalogViewModel programCatalog,
        IUsbDetectionService usbDetectionService,
        ILocalizationService localizationService,
        ILogger<DashboardViewModel> logger)
    {
        _userService = userService;
        _apiService = apiService;
        _deviceService = deviceService;
        _fileManagerService = fileManagerService;
        _navigationService = navigationService;
        _usbDetectionService = usbDetectionService;
        _localizationService = localizationService;
        PackagePanel = packagePanel;
        ProgramCatalog = programCatalog;
        _logger = logger;
        // The event may fire off the UI thread, so the re-raise is marshalled to the main thread.
        // Only the three properties built from localized strings need new values.
        _localizationService.CultureChanged += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(UserDisplayLine));
            OnPropertyChanged(nameof(ActivePackageDisplay));
            OnPropertyChanged(nameof(ConnectedDiskDisplay));
        });

        // Subscribes to every message type listed in the IRecipient interfaces.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    /// <summary>
    /// После входа отображается реальный username из API.
    /// </summary>
    public void RefreshUserDisplay()
    {
        // Re-raises the same three localized properties as the culture-change handler.
        OnPropertyChanged(nameof(UserDisplayLine));
        OnPropertyChanged(nameof(ActivePackageDisplay));
        OnPropertyChanged(nameof(ConnectedDiskDisplay));
    }

    partial void OnSelectedDeviceChanged(DeviceListItemViewModel? oldValue, DeviceListItemViewModel? newValue)
    {
        OnPropertyChanged(nameof(ActivePackageDisplay));
        // Clearing the selection only updates the display text. DeviceService keeps its previous
        // device and the panels are not reloaded.
        if (newValue is null) return;

        _deviceService.SelectedDevice = newValue.Device;
        // Fire-and-forget: the caller does not wait, and failures from either load are not
        // observed here.
        _ = LoadForSelectedDeviceAsync(newValue.Device);
    }

    partial void OnConnectedDiskNameChanged(string? value)
    {
        OnPropertyChanged(nameof(ConnectedDiskDisplay));
    }

    private async Task LoadForSelectedDeviceAsync(VitalApiDevice device)
    {
        // Packages load first; programs load only after the package load completes.
        await PackagePanel.LoadPackagesAsync(device.Id, device.SerialNumber, device.ProgramPackageIds);
        await ProgramCatalog.LoadProgramsAsync(device.Id.ToString(),
            devicePurchasedProgramIdsJson: device.ProgramId,
            deviceSerial: device.SerialNumber);
    }

    [RelayCommand]
    private async Task RefreshDevicesAsync()
    {
        // A zero timeout makes this return false at once if another refresh holds the lock.
        if (!await _refreshLock.WaitAsync(0))
        {
            _logger.LogDebug("RefreshDevicesAsync already in progress, skipping concurrent call");
            return;
        }

        IsRefreshing = true;
        // Captured before the list is rebuilt, because new item objects are created and the
        // selection can only be restored by serial.
        var previousSerial = SelectedDevice?.SerialNumber;
        try
        {
            _logger.LogInformation("Refreshing device list for user {UserId}", _userService.UserId);
            var devices = await _apiService.Client.GetUserDevicesAsync(_userService.UserId);
            // Cleared before the null check, so a null response leaves the list empty.
            Devices.Clear();

            if (devices is not null)
            {
                foreach (var dev in devices)
                {
                    var item = new DeviceListItemViewModel(dev);
                    // Re-marks the item matching the USB-matched serial, since fresh items start
                    // with IsConnected false.
                    if (ConnectedDeviceSerial is not null && dev.SerialNumber == ConnectedDeviceSerial)
                        item.IsConnected = true;
                    Devices.Add(item);
                }
            }

            // Example: serial "A" was selected but is gone, so the first device is selected; an
            // empty list selects null.
            if (previousSerial is not null)
            {
                var restored = Devices.FirstOrDefault(d => d.SerialNumber == previousSerial);
                SelectedDevice = restored ?? Devices.FirstOrDefault();
            }
            else if (SelectedDevice is null)
            {
                SelectedDevice = Devices.FirstOrDefault();
            }

            _logger.LogInformation("Loaded {Count} devices", Devices.Count);

            // Runs after the list is filled, so a disk that was detected earlier can now be
            // matched.
            TrySyncPreAttachedUsbIfNeeded();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh devices");
            // The list may already be cleared when the API call succeeded but a later step failed.
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex));
        }
        finally
        {
            IsRefreshing = false;
            // Released in finally so that a failure never blocks later refreshes.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Ленить USB синхронно с подключением (WM_DEVICECHANGE может прийти до загрузки списка устройств).
    /// </summary>
    private void TrySyncPreAttachedUsbIfNeeded()
    {
        // Returns quietly when disk detection is unsupported or enumeration fails; failures are
        // logged only at debug level.
        if (!_usbDetectionService.IsSupported)
            return;

        IReadOnlyList<LanviVo.Core.Models.Usb.UsbDisk> disks;
        try
        {
            disks = _usbDetectionService.GetAvailableDisks();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "GetAvailableDisks failed while syncing USB at startup/refresh");
            return;
        }

        if (disks.Count == 0)
            return;

        // Only the first reported disk is considered.
        var diskName = disks[0].Name;
        if (string.IsNullOrEmpty(diskName))
            return;

        // IsUsbConnected and the device list are read on the main thread, where the message
        // handlers update them.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!IsUsbConnected)
            {
                _logger.LogInformation("USB already present: {Disk}, sending connect message (same as hot-plug)", diskName);
                // Sends the message that this class itself receives, so a pre-attached disk takes
                // the same path as a hot-plug.
                WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(diskName));
            }
            else if (ConnectedDeviceSerial is null && Devices.Count > 0)
            {
                // The stored disk name is preferred over the first enumerated disk.
                var target = !string.IsNullOrEmpty(ConnectedDiskName) ? ConnectedDiskName : diskName;
                _logger.LogInformation("Re-matching USB after device list refresh on {Disk}", target);
                _ = MatchConnectedDeviceAsync(target);
            }
        });
    }

    [RelayCommand]
    private async Task AddDeviceAsync()
    {
        _logger.LogInformation("Opening add device popup");
        await _navigationService.ShowPopupAsync("AddDevice");
        // after popup closed refresh list to show newly added device
        await RefreshDevicesAsync();
    }

    [RelayCommand]
    private async Task DeleteDeviceAsync(DeviceListItemViewModel? item)
    {
        if (item is null) return;

        var device = item.Device;
        _logger.LogInformation("Deleting device {DeviceId}", device.Id);
        try
        {
            // The item is removed locally only after this call succeeds; on failure the list is
            // unchanged and an ErrorMessage is broadcast.
            await _apiService.Client.AddusertodeviceAsync(0, device.Id);
            Devices.Remove(item);
            // Setting null runs OnSelectedDeviceChanged, which returns early without reloading
            // panels.
            if (SelectedDevice?.Id == device.Id)
                SelectedDevice = null;
            _logger.LogInformation("Device {DeviceId} removed from user", device.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete device {DeviceId}", device.Id);
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex));
        }
    }

    [RelayCommand]
    private async Task NavigateToSettingsAsync()
    {
        await _navigationService.NavigateToAsync("Settings");
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        _logger.LogInformation("User logging out");
        await _userService.ClearCredentialsAsync();
        await _navigationService.NavigateToAsync("//Login");
    }

    public void Receive(DeviceUpdateAvailableMessage message)
    {
        _logger.LogInformation("Device update available for {Serial}", message.SerialNumber);
        // Fire-and-forget. If a refresh is already running, this one is skipped by the lock.
        _ = RefreshDevicesAsync();
    }

    public void Receive(UsbConnectedMessage message)
    {
        // The panel first gets only the disk; the device serial is passed later by
        // MatchConnectedDeviceAsync if a match is found.
        IsUsbConnected = true;
        ConnectedDiskName = message.DiskName;
        PackagePanel.SetUsbState(true, message.DiskName);
        _ = MatchConnectedDeviceAsync(message.DiskName);
    }

    public void Receive(UsbDisconnectedMessage message)
    {
        // Resets all USB state and clears every connection highlight.
        IsUsbConnected = false;
        ConnectedDiskName = null;
        ConnectedDeviceSerial = null;
        foreach (var d in Devices)
            d.IsConnected = false;
        PackagePanel.SetUsbState(false);
    }

    public void Receive(SelectedDeviceChangedMessage message)
    {
        // Ids not in the current list are ignored.
        if (message.DeviceId is null) return;
        var match = Devices.FirstOrDefault(d => d.Id == message.DeviceId);
        if (match is not null) SelectedDevice = match;
    }

    public void Receive(PackageUploadedMessage message)
    {
        _logger.LogInformation("Package uploaded for device {DeviceId}, refreshing device list", message.DeviceId);
        _ = RefreshDevicesAsync();
    }

    private async Task MatchConnectedDeviceAsync(string diskPath)
    {
        _logger.LogInformation("Trying to match USB device on {Disk} to known devices", diskPath);
        // A snapshot, because a refresh during the awaits below can clear and rebuild Devices.
        var devicesCopy = Devices.ToList();

        foreach (var item in devicesCopy)
        {
            try
            {
                // Devices are checked one at a time, and the first match ends the search.
                var regFile = await _apiService.Client.GetRegistrationFileAsync(item.Device.Id.ToString());
                if (regFile is null) continue;

                // Marks the matched device as connected, records its serial, selects it and passes
                // the serial to the package panel.
                if (_fileManagerService.CompareDeviceSerialFileWithApi(regFile, diskPath))
                {
                    // Clear highlight on previously connected device
                    foreach (var d in Devices)
                        d.IsConnected = false;

                    item.IsConnected = true;
                    ConnectedDeviceSerial = item.Device.SerialNumber;
                    // Selecting the item also loads its packages and programs.
                    SelectedDevice = item;
                    PackagePanel.SetUsbState(true, diskPath, item.Device.SerialNumber);
                    _logger.LogInformation("USB matched to device {Serial}", item.Device.SerialNumber);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure for one device is logged at debug level and the loop moves on to the
                // next.
                _logger.LogDebug(ex, "Could not compare registration file for device {Id}", item.Device.Id);
            }
        }

        // With no match, ConnectedDeviceSerial and the highlights keep their previous values.
        _logger.LogInformation("USB device on {Disk} not matched to any known device", diskPath);
    }
}
