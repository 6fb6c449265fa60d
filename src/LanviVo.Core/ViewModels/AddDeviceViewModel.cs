/*
 * Drives the add-device flow: the user enters a two-part serial, the server is asked whether that
 * serial names an unbound device, and a USB connect message then writes the device's registration
 * file to the stick and binds the device to the current user. State moves one way through flags:
 * IsSerialValid and IsWaitingForUsb after a good check, then IsUsbConnected, IsRegistering and
 * finally IsComplete. Editing either serial part clears the validation and the stored device id,
 * so a stick can only register the serial last checked. USB events arrive through the
 * weak-reference messenger, including one this class sends itself when a disk is already present.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;

namespace LanviVo.Core.ViewModels;

/// <summary>
/// ViewModel for adding a new device.
/// Always re-check /serial/{serial} in <see cref="ValidateSerialCommand"/> (no adds_on_serial gate).
/// USB must be plugged in or to be plugged in AFTER validation;
/// on connect (fresh or afterwards) the device is registered immediately.
/// </summary>
public partial class AddDeviceViewModel : ObservableObject, IRecipient<UsbConnectedMessage>
{
    private readonly ApiService _apiService;
    private readonly UserService _userService;
    private readonly FileManagerService _fileManagerService;
    private readonly ILocalizationService _loc;
    private readonly IUsbDetectionService _usbDetectionService;
    private readonly ILogger<AddDeviceViewModel> _logger;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ValidateSerialCommand))]
    private string _serialPart1 = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ValidateSerialCommand))]
    private string _serialPart2 = string.Empty;

    [ObservableProperty]
    private bool _isValidating;

    [ObservableProperty]
    private bool _isSerialValid;

    [ObservableProperty]
    private bool _isWaitingForUsb;

    [ObservableProperty]
    private bool _isUsbConnected;

    [ObservableProperty]
    private bool _isRegistering;

    [ObservableProperty]
    private bool _isComplete;

    [ObservableProperty]
    private string _errorMessage = null!;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// Device id from the last successful serial check, where the device had no user; null means no
    /// checked device is pending and is also the signal CompleteRegistrationAsync uses to call
    /// RegisterAsync.
    /// </summary>
    private int? _detectedDeviceId;

    public string FullSerial => $"{SerialPart1}-{SerialPart2}";

    partial void OnSerialPart1Changed(string value)
    {
        // An edited serial must be validated again before a connected stick registers it.
        ResetSerialValidation();
        // Writing SerialPart1 and SerialPart2 below re-enters these handlers; the flag stops that
        // from splitting again, while the reset above still runs each time.
        if (_applyingSerialSplit)
        {
            return;
        }

        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Only a pasted or overlong value is split: "ABCD1234-EFGH5678" becomes "ABCD1234" and
        // "EFGH5678", and "ABCD1234EFGH" becomes "ABCD1234" and "EFGH".
        if (!value.Contains('-', StringComparison.Ordinal) && value.Length <= 8)
        {
            return;
        }

        SplitSerialInput(value, out var part1, out var part2);
        _applyingSerialSplit = true;
        try
        {
            SerialPart1 = part1;
            SerialPart2 = part2;
        }
        finally
        {
            _applyingSerialSplit = false;
        }
    }

    partial void OnSerialPart2Changed(string value)
    {
        ResetSerialValidation();
        if (_applyingSerialSplit)
        {
            return;
        }

        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Unlike part one, part two is only redistributed when it holds a dash, so "X1-Y2" here
        // overwrites part one with "X1" and leaves "Y2".
        if (!value.Contains('-', StringComparison.Ordinal))
        {
            return;
        }

        SplitSerialInput(value, out var part1, out var part2);
        _applyingSerialSplit = true;
        try
        {
            SerialPart1 = part1;
            SerialPart2 = part2;
        }
        finally
        {
            _applyingSerialSplit = false;
        }
    }

    /// <summary>
    /// True only while a handler is writing both parts after a split.
    /// </summary>
    private bool _applyingSerialSplit;

    private void ResetSerialValidation()
    {
        IsSerialValid = false;
        IsWaitingForUsb = false;
        _detectedDeviceId = null;
    }

    private static void SplitSerialInput(string? raw, out string part1, out string part2)
    {
        part1 = string.Empty;
        part2 = string.Empty;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        var normalized = raw.Trim();
        if (normalized.Contains('-', StringComparison.Ordinal))
        {
            // Splits at the first dash only; each side is trimmed and cut to 8 characters, so
            // "ABCDEFGHIJ-12" gives "ABCDEFGH" and "12".
            var parts = normalized.Split(new[] { '-' }, 2, StringSplitOptions.None);
            var left = parts[0].Trim();
            var right = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            part1 = left.Length > 8 ? left[..8] : left;
            part2 = right.Length > 8 ? right[..8] : right;
            return;
        }

        // Without a dash, input of 8 characters or fewer leaves both parts empty; longer input
        // fills part one with 8 and part two with at most the next 8.
        if (normalized.Length > 8)
        {
            part1 = normalized[..8];
            part2 = normalized[8..];
            if (part2.Length > 8)
            {
                part2 = part2[..8];
            }
        }
    }

    public AddDeviceViewModel(
        ApiService apiService,
        UserService userService,
        FileManagerService fileManagerService,
        ILocalizationService localizationService,
        IUsbDetectionService usbDetectionService,
        ILogger<AddDeviceViewModel> logger)
    {
        _apiService = apiService;
        _userService = userService;
        _fileManagerService = fileManagerService;
        _loc = localizationService;
        _usbDetectionService = usbDetectionService;
        _logger = logger;
        _statusText = _loc.GetString("EnterSerial");

        // RegisterAll subscribes Receive to every UsbConnectedMessage, both from the detection
        // service and from TryNotifyUsbIfAlreadyAttached; Cleanup must undo this.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    /// <summary>
    /// Device may be already plugged in before validation (or serial re-typed).
    /// Synthesize a USB-connected message so the pending register completes.
    /// Safe before ValidateSerial — no-op while not waiting.
    /// </summary>
    private void TryNotifyUsbIfAlreadyAttached()
    {
        if (!_usbDetectionService.IsSupported)
        {
            return;
        }

        IReadOnlyList<Models.Usb.UsbDisk> disks;
        try
        {
            disks = _usbDetectionService.GetAvailableDisks();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "GetAvailableDisks failed in AddDevice pre-check");
            return;
        }

        if (disks.Count == 0)
        {
            return;
        }

        // Only the first reported disk is used as the target stick.
        var diskName = disks[0].Name;
        if (string.IsNullOrEmpty(diskName))
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Rechecked on the main thread because state may have changed since the disk query;
            // this also keeps a connect that is already being handled from starting a second
            // registration.
            if (!IsWaitingForUsb || !IsSerialValid || IsUsbConnected || IsRegistering || IsComplete)
            {
                return;
            }

            _logger.LogInformation("USB already present after serial validate: {Disk}, notifying as connect", diskName);
            WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(diskName));
        });
    }

    private bool CanValidateSerial()
    {
        // Both parts must be exactly 8 characters, and eight spaces are rejected by the whitespace
        // checks.
        return !string.IsNullOrWhiteSpace(SerialPart1)
               && !string.IsNullOrWhiteSpace(SerialPart2)
               && SerialPart1.Length == 8
               && SerialPart2.Length == 8;
    }

    [RelayCommand(CanExecute = nameof(CanValidateSerial))]
    private async Task ValidateSerialAsync()
    {
        IsValidating = true;
        ErrorMessage = null;

        try
        {
            _logger.LogInformation("Validating serial: {Serial}", FullSerial);

            // Always hit /serial/{serial} — do not skip when adds_on_serial was false on login/load.
            LanviVo.Core.Generated.VitalApiDevice? serialCheck;
            try
            {
                // A thrown call is shown to the user with the same message as an unknown serial.
                serialCheck = await _apiService.Client.SerialAsync(FullSerial);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Serial API failed for {Serial}", FullSerial);
                IsSerialValid = false;
                _detectedDeviceId = null;
                ErrorMessage = _loc.GetString("SecondWrongSerial");
                return;
            }

            // A returned device with UserId 0 has no owner yet and may be claimed; any other
            // UserId means it already belongs to someone.
            if (serialCheck != null && serialCheck.UserId == 0)
            {
                _detectedDeviceId = serialCheck.Id;
                IsSerialValid = true;
                IsWaitingForUsb = true;
                // A new wait: a connect handled for an earlier, failed registration no longer counts.
                IsUsbConnected = false;
                StatusText = _loc.GetString("SerialValidConnectUsb");
                _logger.LogInformation("Serial {Serial} validated, deviceId={DeviceId}", FullSerial, _detectedDeviceId);

                // Опоздавший USB: диск уже подключён до нажатия «Проверить серийник».
                TryNotifyUsbIfAlreadyAttached();
            }
            else if (serialCheck != null && serialCheck.UserId != 0)
            {
                _detectedDeviceId = null;
                IsSerialValid = false;
                ErrorMessage = _loc.GetString("SecondDeviceAlreadyRegistered");
                _logger.LogInformation("Serial {Serial} is already bound to user {UserId}", FullSerial, serialCheck.UserId);
            }
            else
            {
                // A null result means the server knows no device with this serial.
                _detectedDeviceId = null;
                IsSerialValid = false;
                ErrorMessage = _loc.GetString("SecondWrongSerial");
            }
        }
        finally
        {
            IsValidating = false;
        }
    }

    public void Receive(UsbConnectedMessage message)
    {
        // Only register once serial is validated and we were waiting for the stick.
        if (!IsWaitingForUsb || !IsSerialValid)
        {
            return;
        }

        // IsWaitingForUsb is cleared before registration starts, so further connect messages
        // return at the guard instead of registering again.
        IsUsbConnected = true;
        IsWaitingForUsb = false;
        StatusText = _loc.GetString("Registering");
        // Not awaited; CompleteRegistrationAsync catches its own exceptions and reports them
        // through ErrorMessage.
        _ = CompleteRegistrationAsync(message.DiskName);
    }

    private async Task CompleteRegistrationAsync(string diskName)
    {
        IsRegistering = true;
        try
        {
            _logger.LogInformation("Registering device with serial {Serial} on disk {Disk}", FullSerial, diskName);

            // Fresh pipeline: /serial/{serial} was not used, or not yet registered.
            if (!_detectedDeviceId.HasValue)
            {
                StatusText = _loc.GetString("Registering");
                var result = await _apiService.Client.RegisterAsync(FullSerial);
                _detectedDeviceId = result?.Id;
            }

            // Reached when RegisterAsync returned null or a result without an id; the throw lands
            // in the catch below as a failure message.
            if (_detectedDeviceId == null)
            {
                throw new InvalidOperationException("Device registration failed - no device ID returned");
            }

            StatusText = _loc.GetString("WritingRegFile");

            // The id is non-null here, so it is sent as its decimal digits, e.g. 42 becomes "42".
            var fileData = await _apiService.Client.GetRegistrationFileAsync(_detectedDeviceId.ToString());
            // The registration file is written to the disk named in the connect message only when
            // the server returns data; binding to the user goes ahead either way.
            if (fileData != null)
            {
                _fileManagerService.CreateSerialFileToDevice(fileData, diskName);
            }

            StatusText = _loc.GetString("AssigningUser");
            await _apiService.Client.AddusertodeviceAsync(_userService.UserId, _detectedDeviceId.Value);

            // IsComplete is only set after the user binding succeeds; any earlier failure leaves
            // it false and puts the exception text into the localized failure message.
            IsComplete = true;
            StatusText = _loc.GetString("RegistrationComplete");
            _logger.LogInformation("Device registration completed for {Serial}", FullSerial);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_loc.GetString("RegistrationFailed"), ex.Message);
            _logger.LogError(ex, "Registration failed for {Serial}", FullSerial);
        }
        finally
        {
            IsRegistering = false;
        }
    }

    public void Cleanup()
    {
        // Stops Receive from being called for later USB connects once the view is done with this
        // instance.
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
