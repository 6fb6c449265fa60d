/*
 * Reads localized strings from an embedded resource table in the selected culture. Switching
 * cultures updates the process-wide UI cultures, raises CultureChanged and bumps the shared
 * refresh notifier so that views re-localize.
 */
using System.Globalization;
using System.Resources;
using Microsoft.Maui.ApplicationModel;
using LanviVo.Core;
using LanviVo.Core.Interfaces;

namespace LanviVo.App.Services;

public class ResxLocalizationService : ILocalizationService
{
    private static readonly ResourceManager s_resourceManager =
        new("LanviVo.App.Resources.Strings.AppStrings", typeof(ResxLocalizationService).Assembly);

    private readonly UiCultureRefreshNotifier _uiCultureRefresh;
    private CultureInfo _currentCulture;

    public ResxLocalizationService(UiCultureRefreshNotifier uiCultureRefresh)
    {
        _uiCultureRefresh = uiCultureRefresh;
        // Starts with the UI culture that is current when the service is built.
        _currentCulture = CultureInfo.CurrentUICulture;
    }

    /// <summary>
    /// Exposes only the language code, so "hu-HU" yields "hu".
    /// </summary>
    public string CurrentCulture => _currentCulture.TwoLetterISOLanguageName;

    /// <summary>Mirrors <see cref="SupportedUiLanguages.Codes"/> for Core view models (e.g. settings picker).</summary>
    public IReadOnlyList<string> AvailableCultures { get; } = SupportedUiLanguages.Codes;

    public event EventHandler? CultureChanged;

    public string GetString(string key)
    {
        var value = s_resourceManager.GetString(key, _currentCulture);
        // A missing entry returns the key itself rather than null.
        return value ?? key;
    }

    public void SetCulture(string culture)
    {
        // An unknown culture name makes this constructor throw before any state changes.
        _currentCulture = new CultureInfo(culture);
        CultureInfo.CurrentUICulture = _currentCulture;
        // Threads started later also pick up the new culture.
        CultureInfo.DefaultThreadCurrentUICulture = _currentCulture;
        CultureChanged?.Invoke(this, EventArgs.Empty);
        // Bump raises PropertyChanged for bound views, so it runs on the main thread.
        // CultureChanged above fires on the caller's thread.
        if (MainThread.IsMainThread)
            _uiCultureRefresh.Bump();
        else
            MainThread.BeginInvokeOnMainThread(() => _uiCultureRefresh.Bump());
    }
}
