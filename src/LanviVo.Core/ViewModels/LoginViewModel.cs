/*
 * Drives the login screen. It holds the bound email and password fields, a language picker and the
 * lockout state, and turns a login attempt into a server call, stored credentials, realtime
 * registration and navigation. The constructor builds the language list, selects the current
 * culture or the first entry, and then subscribes to culture changes so that picker titles and
 * labels refresh. InitializeAsync restores saved credentials and, when both are present, runs the
 * same login path. A 429 response starts a per-second lockout countdown, and LoginCommand is
 * re-evaluated when the countdown ends.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LanviVo.Core.Generated;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Options;
using LanviVo.Core.Services;

namespace LanviVo.Core.ViewModels;

public partial class LoginViewModel : ObservableValidator
{
    private readonly ApiService _apiService;
    private readonly UserService _userService;
    private readonly SignalRClientService _signalRService;
    private readonly INavigationService _navigationService;
    private readonly ILocalizationService _loc;
    private readonly IBrowserService _browserService;
    private readonly ShopOptions _shopOptions;
    private readonly ILogger<LoginViewModel> _logger;

    /// <summary>
    /// NotifyCanExecuteChangedFor on Email and Password re-runs CanLogin on each edit, so the login
    /// command enables once both fields are non-blank.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [Required]
    private string _email = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [Required]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private bool _isLoggingIn;

    [ObservableProperty]
    private bool _isLockedOut;

    [ObservableProperty]
    private int _lockoutRemainingSeconds;

    [ObservableProperty]
    private string? _lockoutMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _showPassword;

    [ObservableProperty]
    private LoginLanguageOption? _selectedLanguageOption;

    public string EmailPlaceholder => _loc.GetString("Email");

    public string PasswordPlaceholder => _loc.GetString("Password");

    public string RememberMeLabel => _loc.GetString("RememberMe");

    public string NoAccountYetLabel => _loc.GetString("NoAccountYet");

    public string RegisterLabel => _loc.GetString("Register");

    public string LanguageLabel => _loc.GetString("Language");

    /// <summary>
    /// This text depends on IsLoggingIn, so OnIsLoggingInChanged raises a change notification for
    /// it.
    /// </summary>
    public string LoginButtonText =>
        IsLoggingIn ? _loc.GetString("LoggingIn") : _loc.GetString("Login");

    public string LoggingOverlayMessage => _loc.GetString("LoggingIn");

    public System.Collections.ObjectModel.ObservableCollection<LoginLanguageOption> LanguageOptions { get; } = [];

    public LoginViewModel(
        ApiService apiService,
        UserService userService,
        SignalRClientService signalRService,
        INavigationService navigationService,
        ILocalizationService localizationService,
        IBrowserService browserService,
        IOptions<ShopOptions> shopOptions,
        ILogger<LoginViewModel> logger)
    {
        _apiService = apiService;
        _userService = userService;
        _signalRService = signalRService;
        _navigationService = navigationService;
        _loc = localizationService;
        _browserService = browserService;
        _shopOptions = shopOptions.Value;
        _logger = logger;

        EnsureLanguagePickerItems();
        RefreshLanguagePickerTitles();

        // FindLanguageOption returns null when the current culture is not a supported code, so the
        // first option is the fallback; indexing throws if SupportedUiLanguages.Codes is empty.
        // Setting the property runs OnSelectedLanguageOptionChanged before the CultureChanged
        // handler is attached.
        SelectedLanguageOption =
            FindLanguageOption(_loc.CurrentCulture)
            ?? LanguageOptions[0];

        _loc.CultureChanged += OnLocalizationCultureChanged;
    }

    /// <summary>
    /// For code "de" this yields "de " followed by the localized text for key "Lang_de".
    /// </summary>
    private string FormatLanguagePickerTitle(string code) =>
        $"{code} {_loc.GetString($"Lang_{code}")}";

    private void EnsureLanguagePickerItems()
    {
        // The guard keeps repeated calls from duplicating entries; titles are updated separately
        // by RefreshLanguagePickerTitles.
        if (LanguageOptions.Count > 0)
            return;

        foreach (var code in SupportedUiLanguages.Codes)
        {
            LanguageOptions.Add(new LoginLanguageOption
            {
                Code = code,
                Title = FormatLanguagePickerTitle(code)
            });
        }
    }

    private void RefreshLanguagePickerTitles()
    {
        foreach (var item in LanguageOptions)
            item.Title = FormatLanguagePickerTitle(item.Code);
    }

    private LoginLanguageOption? FindLanguageOption(string code) =>
        LanguageOptions.FirstOrDefault(o => o.Code == code);

    /// <summary>
    /// Picker titles are rewritten in place, and every localized label property is re-announced so
    /// bindings read the new culture.
    /// </summary>
    private void OnLocalizationCultureChanged(object? sender, EventArgs e)
    {
        RefreshLanguagePickerTitles();
        NotifyLoginLocalizedPropertiesChanged();
    }

    private void NotifyLoginLocalizedPropertiesChanged()
    {
        OnPropertyChanged(nameof(EmailPlaceholder));
        OnPropertyChanged(nameof(PasswordPlaceholder));
        OnPropertyChanged(nameof(RememberMeLabel));
        OnPropertyChanged(nameof(NoAccountYetLabel));
        OnPropertyChanged(nameof(RegisterLabel));
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(LoginButtonText));
        OnPropertyChanged(nameof(LoggingOverlayMessage));
    }

    partial void OnIsLoggingInChanged(bool value)
    {
        OnPropertyChanged(nameof(LoginButtonText));
        OnPropertyChanged(nameof(LoggingOverlayMessage));
    }

    /// <summary>
    /// If the option is cleared or already matches the current culture, the labels are only
    /// re-notified. Otherwise the culture is switched, and the labels refresh through
    /// OnLocalizationCultureChanged when the service raises CultureChanged.
    /// </summary>
    partial void OnSelectedLanguageOptionChanged(LoginLanguageOption? value)
    {
        if (value is null || _loc.CurrentCulture == value.Code)
        {
            NotifyLoginLocalizedPropertiesChanged();
            return;
        }

        _loc.SetCulture(value.Code);
        _logger.LogInformation("Login page language changed to {Lang}", value.Code);
    }

    public async Task InitializeAsync()
    {
        await _userService.TryRestoreCredentialsAsync();
        // Login is attempted only when both the user name and the password were restored;
        // RememberMe is set so that the login passes it on to UserService.
        if (!string.IsNullOrEmpty(_userService.UserName) &&
            !string.IsNullOrEmpty(_userService.Password))
        {
            Email = _userService.UserName;
            Password = _userService.Password;
            RememberMe = true;
            _logger.LogInformation("Saved credentials found, attempting auto-login for {Email}", Email);
            // This calls the method directly rather than through LoginCommand, so CanLogin is not
            // consulted.
            await LoginAsync();
        }
    }

    private bool CanLogin =>
        !string.IsNullOrWhiteSpace(Email) &&
        !string.IsNullOrWhiteSpace(Password) &&
        !IsLoggingIn &&
        !IsLockedOut;

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        ErrorMessage = null;
        // IsLoggingIn switches the button text and the overlay message, and the finally block
        // resets it on every path, including the early return.
        IsLoggingIn = true;

        try
        {
            _logger.LogInformation("Attempting login for {Email}", Email);
            var userId = await _apiService.Client.LoginUserAsync(Email, Password);

            // A user id of 0 means rejected credentials. No exception is raised, so only the error
            // message is shown.
            if (userId == 0)
            {
                ErrorMessage = _loc.GetString("LoginFailed");
                _logger.LogWarning("Login failed: invalid credentials for {Email}", Email);
                return;
            }

            // Session state is filled in before SaveCredentialsAsync so that the save sees the new
            // values, including RememberMe.
            _userService.UserName = Email;
            _userService.Password = Password;
            _userService.UserId = userId;
            _userService.RememberMe = RememberMe;
            _userService.IsLoggedIn = true;

            await _userService.SaveCredentialsAsync();

            _logger.LogInformation(
                "Login successful for {Email}, userId={UserId}",
                Email, userId);

            // An exception from registration or navigation lands in the generic catch, after
            // IsLoggedIn and the saved credentials are already set.
            await _signalRService.RegisterUserAsync(userId);
            await _navigationService.NavigateToAsync("//Dashboard");
        }
        catch (ApiException apiEx) when (apiEx.StatusCode == 429)
        {
            _logger.LogWarning("Login rate limited for {Email}", Email);

            // The lockout flag makes CanLogin false; ErrorMessage is cleared because
            // LockoutMessage carries the notice instead.
            IsLockedOut = true;
            ErrorMessage = null;

            // Parse Retry-After header (seconds)
            var retrySeconds = 30;
            // The default is 30 seconds. Only an integer Retry-After value is used, so "12" gives
            // a 12-second lockout, while a non-numeric value keeps 30.
            if (apiEx.Headers != null &&
                apiEx.Headers.TryGetValue("Retry-After", out var retryValue) &&
                int.TryParse(retryValue.FirstOrDefault(), out var parsed))
            {
                retrySeconds = parsed;
            }

            // The countdown is awaited inside the catch, so LoginAsync, and the finally that
            // clears IsLoggingIn, complete only after the lockout ends.
            await StartLockoutCountdownAsync(retrySeconds);
        }
        catch (Exception ex)
        {
            ErrorMessage = _loc.GetString("ConnectionError");
            _logger.LogError(ex, "Login failed with unexpected error");
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// Each pass waits about one second, then decrements and reformats. For example, 3 shows
    /// messages for 3, 2, 1 and 0, then clears. Zero or a negative value skips the loop and ends
    /// the lockout at once.
    /// </summary>
    private async Task StartLockoutCountdownAsync(int seconds)
    {
        LockoutRemainingSeconds = seconds;
        LockoutMessage = string.Format(
            _loc.GetString("TooManyAttempts"),
            seconds);

        while (LockoutRemainingSeconds > 0)
        {
            await Task.Delay(1000);
            LockoutRemainingSeconds--;
            LockoutMessage = string.Format(
                _loc.GetString("TooManyAttempts"),
                LockoutRemainingSeconds);
        }

        // Clearing the flag alone would not tell the command, so the explicit notification that
        // follows makes the button re-check CanLogin.
        IsLockedOut = false;
        LockoutMessage = null;

        // Re-evaluate CanExecute now that lockout is cleared
        LoginCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        ShowPassword = !ShowPassword;
    }

    [RelayCommand]
    private async Task OpenRegisterAsync()
    {
        // Trailing slashes are trimmed so that exactly one slash precedes the appended path.
        var url = _shopOptions.BaseUrl.TrimEnd('/') + "/my-account/";
        _logger.LogInformation("Opening registration / account URL {Url}", url);
        try
        {
            await _browserService.OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            // A browser failure is reported to the user with the same connection-error text as a
            // failed login.
            _logger.LogError(ex, "Failed to open registration URL");
            ErrorMessage = _loc.GetString("ConnectionError");
        }
    }
}
