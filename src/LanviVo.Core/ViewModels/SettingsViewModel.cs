/*
 * Backs a settings screen that toggles auto-run, picks the UI language and runs one command that
 * checks for, downloads or installs an update. The auto-run and update services are optional, and
 * their members are guarded against null. Language options are built once from the supported
 * codes. Their titles and the button text are refreshed on the main thread whenever the
 * localization service raises CultureChanged, which a new selection triggers through SetCulture.
 * IsUpdating both disables the update command and selects the button text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Core.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ILocalizationService _localizationService;
    private readonly IAutoRunService _autoRunService;
    private readonly IUpdateService _updateService;
    private readonly ILogger<SettingsViewModel> _logger;

    [ObservableProperty]
    private bool _autoRunEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateButtonText))]
    private bool _isUpdating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateButtonText))]
    private bool _updateAvailable;

    [ObservableProperty]
    private double _updateProgress;

    [ObservableProperty]
    private string _updateStatusMessage = string.Empty;

    [ObservableProperty]
    private LoginLanguageOption _selectedLanguageOption;

    public ObservableCollection<LoginLanguageOption> LanguageOptions { get; } = new();

    public string AppName { get; } = "VitalMobil";

    public string AppVersion => _updateService?.CurrentVersion ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public string Copyright { get; } = $"© {DateTime.Now.Year} TelreFen Kft.";

    public string Website { get; } = "https://telrefen.example";

    public bool IsAutoRunSupported => _autoRunService?.IsSupported ?? false;

    public bool IsUpdateSupported => _updateService != null;

    /// <summary>
    /// "Downloading" takes precedence while an update is running, then "install" once an update was
    /// found, otherwise "searching". CultureChanged re-raises this property so the text is
    /// retranslated.
    /// </summary>
    public string UpdateButtonText => IsUpdating
        ? _localizationService.GetString("UpdateButtonDownloading")
        : UpdateAvailable
            ? _localizationService.GetString("UpdateButtonInstall")
            : _localizationService.GetString("UpdateButtonSearching");

    public SettingsViewModel(
        ILogger<SettingsViewModel> logger,
        ILocalizationService localizationService,
        IAutoRunService? autoRunService = null,
        IUpdateService? updateService = null)
    {
        _logger = logger;
        _localizationService = localizationService;
        // The null-forgiving operator only silences nullability warnings, so these fields can
        // still be null, which is why later code uses null checks.
        _autoRunService = autoRunService!;
        _updateService = updateService!;

        // When the service reports enabled, this assignment changes the value from false and so
        // runs OnAutoRunEnabledChanged, which calls Enable again.
        AutoRunEnabled = _autoRunService?.IsEnabled ?? false;
        // The options must exist before the lookup below. The fallback to index 0 requires at
        // least one supported code.
        EnsureLanguagePickerItems();
        RefreshLanguagePickerTitles();
        SelectedLanguageOption = FindLanguageOption(_localizationService.CurrentCulture) ?? LanguageOptions[0];

        // The handler posts its work to the main thread before it touches bound properties and
        // option titles.
        _localizationService.CultureChanged += (_, _) =>
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(UpdateButtonText));
                RefreshLanguagePickerTitles();
            });
    }

    [RelayCommand(CanExecute = nameof(CanCheckOrApplyUpdate))]
    private async Task CheckAndApplyUpdateAsync()
    {
        if (_updateService == null)
        {
            return;
        }

        // Through OnIsUpdatingChanged this disables the command, so it cannot run again until the
        // finally block clears the flag.
        IsUpdating = true;
        UpdateProgress = 0;

        try
        {
            // An update that was already downloaded is applied directly, and its progress reports
            // are discarded.
            if (_updateService.IsUpdateReady)
            {
                UpdateStatusMessage = _localizationService.GetString("UpdateRestarting");
                await _updateService.ApplyUpdateAsync(new Progress<double>());
                return;
            }

            UpdateStatusMessage = _localizationService.GetString("UpdateChecking");
            UpdateAvailable = await _updateService.CheckForUpdateAsync();

            if (!UpdateAvailable)
            {
                UpdateStatusMessage = _localizationService.GetString("UpdateNoUpdateAvailable");
                return;
            }

            UpdateStatusMessage = _localizationService.GetString("UpdateDownloading");
            // A p of 0.42 shows as "42%" under en-US formatting.
            var progress = new Progress<double>(p =>
            {
                UpdateProgress = p;
                UpdateStatusMessage = string.Format(_localizationService.GetString("UpdateDownloadProgress"), p.ToString("P0", System.Globalization.CultureInfo.CurrentCulture));
            });

            await _updateService.ApplyUpdateAsync(progress);
        }
        catch (Exception ex)
        {
            // After any failure the error is logged, a generic message is shown and
            // UpdateAvailable is cleared, so the button returns to the searching text.
            _logger.LogError(ex, "Update failed");
            UpdateStatusMessage = _localizationService.GetString("UpdateFailedGeneric");
            UpdateAvailable = false;
        }
        finally
        {
            IsUpdating = false;
        }
    }

    private bool CanCheckOrApplyUpdate() => !IsUpdating;

    /// <summary>
    /// For code "en" the result is "en " followed by the localized string stored under key
    /// "Lang_en".
    /// </summary>
    private string FormatLanguagePickerTitle(string code) =>
        $"{code} {_localizationService.GetString("Lang_" + code)}";

    private void EnsureLanguagePickerItems()
    {
        // The guard ensures the options are added only once.
        if (LanguageOptions.Count > 0)
        {
            return;
        }

        foreach (var code in SupportedUiLanguages.Codes)
        {
            LanguageOptions.Add(new LoginLanguageOption { Code = code, Title = FormatLanguagePickerTitle(code) });
        }
    }

    private void RefreshLanguagePickerTitles()
    {
        // Each existing option's title is reassigned in place, so the collection itself is not
        // rebuilt.
        foreach (var o in LanguageOptions)
        {
            o.Title = FormatLanguagePickerTitle(o.Code);
        }
    }

    /// <summary>
    /// Returns null when no code matches, in which case the constructor falls back to the first
    /// option.
    /// </summary>
    private LoginLanguageOption FindLanguageOption(string code) =>
        LanguageOptions.FirstOrDefault(o => o.Code == code);

    partial void OnAutoRunEnabledChanged(bool value)
    {
        if (_autoRunService == null)
        {
            return;
        }

        if (value)
        {
            _autoRunService.Enable();
        }
        else
        {
            _autoRunService.Disable();
        }

        _logger.LogInformation("Auto-run {State}", value ? "enabled" : "disabled");
    }

    /// <summary>
    /// This asks bound controls to re-query CanCheckOrApplyUpdate, so the button's enabled state
    /// follows IsUpdating.
    /// </summary>
    partial void OnIsUpdatingChanged(bool value) => CheckAndApplyUpdateCommand.NotifyCanExecuteChanged();

    partial void OnSelectedLanguageOptionChanged(LoginLanguageOption value)
    {
        // Null and the current culture are skipped, so the constructor's initial selection does
        // not call SetCulture.
        if (value == null || _localizationService.CurrentCulture == value.Code)
        {
            return;
        }

        _localizationService.SetCulture(value.Code);
        _logger.LogInformation("Language changed to {Lang}", value.Code);
    }
}
