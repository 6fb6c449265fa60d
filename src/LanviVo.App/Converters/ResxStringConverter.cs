using System.Globalization;
using System.Resources;
using Microsoft.Maui.Controls;

namespace LanviVo.App.Converters;

/// <summary>
/// Binds a resx string lookup to a UiCultureRefreshNotifier. The parameter is the
/// resx key (passed via converter parameter, not via bind target). On culture swaps
/// the binding re-evaluates because the source raises PropertyChanged on Version.
/// </summary>
public sealed class ResxStringConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough because the converter keeps no per-binding state.
    /// </summary>
    public static ResxStringConverter Instance { get; } = new();

    private static readonly ResourceManager s_resourceManager =
        new("LanviVo.App.Resources.Strings.AppStrings", typeof(ResxStringConverter).Assembly);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var key = parameter as string;
        // A binding without a key shows nothing rather than throwing.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // The bound Version value is ignored; it only triggers re-evaluation, and lookup uses
        // CurrentUICulture, not the culture argument.
        return s_resourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
