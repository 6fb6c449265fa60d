/*
 * Drives a screen that lists one device's program packages, lets the user edit a single package's
 * name and program list, saves or deletes it through the generated API client, and copies a
 * package to a connected USB disk. LoadPackagesAsync sets the device id and serial number that
 * saving, deleting and uploading read, so it has to run before them. A package being edited lives
 * only in EditingPrograms and _editingPackageId until SaveAsync sends it. Programs arrive from
 * elsewhere in the app as AddProgramToPackageMessage, and each change to the list is broadcast as
 * EditingPackageChangedMessage. SetUsbState supplies the USB details that gate the upload command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Generated;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Services;

namespace LanviVo.Core.ViewModels;

/// <summary>
/// ViewModel for managing program packages with inline editing
/// </summary>
public partial class PackageManagementViewModel : ObservableObject, IRecipient<AddProgramToPackageMessage>
{
    private readonly ApiService _apiService;
    private readonly UploadService _uploadService;
    private readonly ILogger<PackageManagementViewModel> _logger;
    private readonly IAlertService _alertService;
    private readonly ILocalizationService _loc;

    /// <summary>
    /// Replaced in full after every load, save and delete; nothing changes single entries in place.
    /// </summary>
    public ObservableCollection<VitalApiProgramPackage> Packages { get; } = new();
    public ObservableCollection<ProgramItem> EditingPrograms { get; } = new();

    /// <summary>
    /// These four properties have no backing field, so the collection and culture handlers in the
    /// constructor raise their change notifications by hand.
    /// </summary>
    public int EditingProgramCount => EditingPrograms.Count;
    public string ProgramsCountDisplay => string.Format(_loc.GetString("ProgramsCountLabel"), EditingProgramCount);
    public bool ShowSaveNeedsProgramsHint => IsEditingPackage && EditingProgramCount == 0;
    public string PackageSaveNeedsProgramsDisplay => _loc.GetString("PackageSaveNeedsPrograms");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isEditingPackage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _editingPackageName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    [ObservableProperty]
    private bool _isUploading;

    [ObservableProperty]
    private double _uploadProgress;

    [ObservableProperty]
    private string? _uploadStatusText;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Together with ConnectedDiskName and the two serial fields, this decides whether
    /// UploadPackageCommand can run for a given package.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UploadPackageCommand))]
    private bool _isUsbConnected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UploadPackageCommand))]
    private string? _connectedDiskName;

    [ObservableProperty]
    private bool _hasNoPackages;

    /// <summary>
    /// Stays null until LoadPackagesAsync runs; save, delete and upload return early while it is
    /// null.
    /// </summary>
    private int? _currentDeviceId;
    /// <summary>
    /// Null means SaveAsync creates a new package, and any other value means it updates the package
    /// with this id.
    /// </summary>
    private int? _editingPackageId;
    /// <summary>
    /// Upload is offered only when this serial equals _connectedDeviceSerial, so a disk cannot
    /// receive another device's package.
    /// </summary>
    private string? _currentSerialNumber;
    private string? _connectedDeviceSerial;

    public PackageManagementViewModel(
        ApiService apiService,
        UploadService uploadService,
        ILogger<PackageManagementViewModel> logger,
        IAlertService alertService,
        ILocalizationService localizationService)
    {
        _apiService = apiService;
        _uploadService = uploadService;
        _logger = logger;
        _alertService = alertService;
        _loc = localizationService;

        // Every Add, Remove or Clear on EditingPrograms runs this handler, so loading a package
        // with three programs sends four editing messages: one for the Clear and one for each Add.
        EditingPrograms.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(EditingProgramCount));
            OnPropertyChanged(nameof(ProgramsCountDisplay));
            OnPropertyChanged(nameof(ShowSaveNeedsProgramsHint));
            SaveCommand.NotifyCanExecuteChanged();
            NotifyEditingChanged();
        };
        // Registers Receive for AddProgramToPackageMessage; the weak messenger does not keep this
        // view model alive.
        WeakReferenceMessenger.Default.RegisterAll(this);

        // Only the localized strings are refreshed; package data is not reloaded when the culture
        // changes.
        _loc.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ProgramsCountDisplay));
            OnPropertyChanged(nameof(PackageSaveNeedsProgramsDisplay));
        };
    }

    /// <summary>
    /// Generated hook called when IsEditingPackage changes; the hint depends on that flag as well
    /// as on the program count.
    /// </summary>
    partial void OnIsEditingPackageChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSaveNeedsProgramsHint));
    }

    /// <summary>
    /// Any open edit is closed without clearing EditingPrograms. deviceProgramPackageIds is only
    /// tested for being blank, and its content is not parsed.
    /// </summary>
    public async Task LoadPackagesAsync(int deviceId, string? serialNumber, string? deviceProgramPackageIds = null)
    {
        _currentDeviceId = deviceId;
        _currentSerialNumber = serialNumber;
        IsEditingPackage = false;
        ErrorMessage = null;
        SuccessMessage = null;

        // If device has no program packages, clear list and don't call API
        if (string.IsNullOrWhiteSpace(deviceProgramPackageIds))
        {
            Packages.Clear();
            HasNoPackages = true;
            _logger.LogInformation("Device {DeviceId} has no program packages", deviceId);
            UploadPackageCommand.NotifyCanExecuteChanged();
            return;
        }

        HasNoPackages = false;

        // On a load failure the old Packages are cleared and the error is shown; HasNoPackages
        // stays false.
        try
        {
            // A null response counts as an empty list, and HasNoPackages then becomes true.
            var response = await _apiService.Client.GetDeviceprogrampackagesAsync(deviceId);
            Packages.Clear();
            if (response != null)
            {
                foreach (var package in response)
                    Packages.Add(package);
            }
            // Update HasNoPackages based on actual loaded packages
            if (Packages.Count == 0)
            {
                HasNoPackages = true;
            }
            _logger.LogInformation("Loaded {Count} packages for device {DeviceId}", Packages.Count, deviceId);
        }
        catch (Exception ex)
        {
            Packages.Clear();
            ErrorMessage = ex.Message;
            _logger.LogError(ex, "Failed to load packages for device {DeviceId}", deviceId);
        }
        finally
        {
            // Runs on both success and failure, so the upload buttons are re-evaluated against the
            // new list.
            UploadPackageCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void EditPackage(VitalApiProgramPackage package)
    {
        if (package == null)
            return;

        _editingPackageId = package.Id;
        EditingPackageName = package.PackageName ?? string.Empty;
        EditingPrograms.Clear();

        List<int> programIds;
        if (!string.IsNullOrEmpty(package.ProgramIds))
        {
            programIds = JsonConvert.DeserializeObject<List<int>>(package.ProgramIds) ?? new List<int>();
        }
        else
        {
            programIds = new List<int>();
        }

        foreach (var id in programIds)
        {
            var cached = _apiService.LocalizedProgramCache.FirstOrDefault(p => p.Id == id);
            EditingPrograms.Add(new ProgramItem(id, cached?.ProductName ?? $"Program {id}", cached?.MainCategoryName ?? string.Empty));
        }

        IsEditingPackage = true;
    }

    [RelayCommand]
    private void CreatePackage()
    {
        _editingPackageId = null;
        EditingPackageName = string.Empty;
        EditingPrograms.Clear();
        IsEditingPackage = true;
    }

    /// <summary>
    /// Converting the ids to a set means duplicate ids collapse into one entry in the message.
    /// </summary>
    private void NotifyEditingChanged()
    {
        WeakReferenceMessenger.Default.Send(new EditingPackageChangedMessage(
            EditingPrograms.Select(p => p.Id).ToHashSet()));
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditingPackage = false;
        ErrorMessage = null;
        WeakReferenceMessenger.Default.Send(new EditingPackageChangedMessage(new HashSet<int>()));
    }

    [RelayCommand]
    private void RemoveProgramFromEditing(ProgramItem program)
    {
        if (program != null)
            EditingPrograms.Remove(program);
    }

    /// <summary>
    /// The device id is not part of this check, which is why SaveAsync tests it again before doing
    /// any work.
    /// </summary>
    private bool CanSavePackage()
    {
        return !IsSaving
            && !string.IsNullOrWhiteSpace(EditingPackageName)
            && EditingProgramCount >= 1;
    }

    [RelayCommand(CanExecute = nameof(CanSavePackage))]
    private async Task SaveAsync()
    {
        // The same conditions as CanSavePackage plus the device id, because the command can be run
        // directly without its CanExecute check.
        if (_currentDeviceId == null || string.IsNullOrWhiteSpace(EditingPackageName) || EditingProgramCount < 1)
            return;

        IsSaving = true;
        ErrorMessage = null;

        try
        {
            var programIds = EditingPrograms.Select(p => p.Id).ToList();

            try
            {
                if (_editingPackageId == null)
                {
                    // Create new package
                    await _apiService.Client.ProgrampackagecreateAsync(
                        _currentDeviceId,
                        EditingPackageName,
                        false,
                        programIds,
                        CancellationToken.None);
                }
                else
                {
                    // Update existing package
                    await _apiService.Client.ProgrampackageupdateAsync(
                        _currentDeviceId,
                        EditingPackageName,
                        _editingPackageId,
                        programIds,
                        CancellationToken.None);
                }
            }
            catch (ApiException ex) when (ex.StatusCode == 200)
            {
                // Empty response body from server; operation still succeeded
            }

            // The editor closes only after create or update has succeeded. If the reload that
            // follows fails, the editor stays closed and the outer catch shows the error.
            IsEditingPackage = false;
            WeakReferenceMessenger.Default.Send(new EditingPackageChangedMessage(new HashSet<int>()));

            // Reload packages
            var response = await _apiService.Client.GetDeviceprogrampackagesAsync(_currentDeviceId.Value);
            Packages.Clear();
            if (response != null)
            {
                foreach (var package in response)
                    Packages.Add(package);
            }
            // Update HasNoPackages based on actual loaded packages
            HasNoPackages = Packages.Count == 0;

            _logger.LogInformation("Package saved successfully");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            _logger.LogError(ex, "Failed to save package");
        }
        finally
        {
            // Clearing IsSaving also re-evaluates SaveCommand, so the button becomes available
            // again after a failure.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task DeletePackageAsync(VitalApiProgramPackage package)
    {
        if (package == null || _currentDeviceId == null)
            return;

        // Nothing is sent to the server unless the user confirms; declining leaves the old
        // messages in place.
        var confirmed = await _alertService.ConfirmAsync(
            _loc.GetString("ConfirmDelete"),
            string.Format(_loc.GetString("ConfirmDeletePackageMessage"), package.PackageName),
            _loc.GetString("Delete"),
            _loc.GetString("Cancel"));

        if (!confirmed)
            return;

        ErrorMessage = null;
        SuccessMessage = null;

        try
        {
            try
            {
                await _apiService.Client.ProgrampackagedeleteAsync(_currentDeviceId.Value, package.Id);
            }
            catch (ApiException ex) when (ex.StatusCode == 200)
            {
                // Empty response body from server; operation still succeeded
            }

            // Reload packages
            var response = await _apiService.Client.GetDeviceprogrampackagesAsync(_currentDeviceId.Value);
            Packages.Clear();
            if (response != null)
            {
                foreach (var pkg in response)
                    Packages.Add(pkg);
            }
            // Update HasNoPackages based on actual loaded packages
            HasNoPackages = Packages.Count == 0;

            // Delete is the only action here that sets SuccessMessage; save and upload report
            // success in other ways.
            SuccessMessage = _loc.GetString("PackageDeletedSuccess");
            _logger.LogInformation("Package {Id} deleted", package.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(_loc.GetString("DeleteFailedFormat"), ex.Message);
            _logger.LogError(ex, "Failed to delete package {Id}", package.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanUploadPackage))]
    private async Task UploadPackageAsync(VitalApiProgramPackage package)
    {
        // Repeats part of CanUploadPackage because the command can be run directly; it does not
        // repeat the serial comparison.
        if (package == null || !IsUsbConnected || _currentDeviceId == null || ConnectedDiskName == null)
            return;

        IsUploading = true;
        UploadProgress = 0;
        UploadStatusText = _loc.GetString("UploadPreparingShort");

        // Progress<T> posts its callback to the context that created it, so the UI-bound
        // properties are set on that context.
        var progress = new Progress<UploadProgress>(p =>
        {
            UploadProgress = p.Percentage;
            UploadStatusText = p.Status;
        });

        try
        {
            await _uploadService.UploadPackageToUsbAsync(
                package.Id,
                _currentDeviceId.Value,
                _currentSerialNumber ?? string.Empty,
                ConnectedDiskName,
                progress);

            try
            {
                // The device is marked up to date only after the USB copy finishes. A failure here
                // is reported as an upload failure even though the files were already written.
                await _apiService.Client.MakeuptodatedeviceAsync(_currentDeviceId.Value, package.PackageName);
            }
            catch (ApiException ex) when (ex.StatusCode == 200)
            {
                // Empty response body from server; operation still succeeded
            }

            UploadStatusText = string.Format(_loc.GetString("UploadSuccessWithName"), package.PackageName);
            WeakReferenceMessenger.Default.Send(new PackageUploadedMessage(_currentDeviceId.Value));
            _logger.LogInformation("Upload completed for package {Id}", package.Id);
        }
        catch (Exception ex)
        {
            // An InvalidOperationException from the upload is shown as a fixed localized message;
            // any other exception shows its own text.
            var friendly = ex is InvalidOperationException
                ? _loc.GetString("UploadErrorServerNoFile")
                : ex.Message;
            UploadStatusText = string.Format(_loc.GetString("UploadFailedWithDetail"), friendly);
            _logger.LogError(ex, "Upload failed for package {Id}", package.Id);
            // If the dialog cannot be shown, the error is only logged, so the finally block still
            // clears IsUploading.
            try
            {
                await _alertService.AlertAsync(_loc.GetString("UploadFailedAlertTitle"), friendly, "Rendben");
            }
            catch (Exception alertEx)
            {
                _logger.LogWarning(alertEx, "Could not show upload error dialog");
            }
        }
        finally
        {
            IsUploading = false;
        }
    }

    /// <summary>
    /// Returns 0 for a null package, a blank field, JSON null or text that is not valid JSON;
    /// "[1,2]" gives 2.
    /// </summary>
    private static int GetProgramCountFromPackage(VitalApiProgramPackage? package)
    {
        if (package == null || string.IsNullOrWhiteSpace(package.ProgramIds))
            return 0;
        try
        {
            var ids = JsonConvert.DeserializeObject<List<int>>(package.ProgramIds);
            return ids?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Needs both serials to be set and equal. For example, a current serial of "A" with no
    /// connected serial gives false, and so does an empty package.
    /// </summary>
    private bool CanUploadPackage(VitalApiProgramPackage? package)
    {
        return package != null && GetProgramCountFromPackage(package) >= 1
            && IsUsbConnected && ConnectedDiskName != null
            && _currentSerialNumber != null && _currentSerialNumber == _connectedDeviceSerial;
    }

    /// <summary>
    /// IsUsbConnected and ConnectedDiskName notify the command on their own, but the serial is a
    /// plain field, so the explicit notify covers a change of serial alone.
    /// </summary>
    public void SetUsbState(bool connected, string? diskName = null, string? connectedDeviceSerial = null)
    {
        IsUsbConnected = connected;
        ConnectedDiskName = diskName;
        _connectedDeviceSerial = connectedDeviceSerial;
        UploadPackageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Handle AddProgramToPackageMessage - add program to current package being edited
    /// </summary>
    public void Receive(AddProgramToPackageMessage message)
    {
        // Messages that arrive while no package is open are dropped rather than queued.
        if (!IsEditingPackage)
            return;

        // Check if program already exists
        if (EditingPrograms.All(p => p.Id != message.ProgramId))
        {
            EditingPrograms.Add(new ProgramItem(message.ProgramId, message.Name, message.Category));
        }
    }
}
