/*
 * Turns a busy flag into login button text, taken from the AppStrings resources in the current UI
 * culture, with English fallbacks when a key is missing.
 */
using System.Globalization;
using System.Resources;

namespace LanviVo.App.Converters;

public class BoolToLoginTextConverter : IValueConverter
{
    private static readonly ResourceManager s_rm = new("LanviVo.App.Resources.Strings.AppStrings", typeof(BoolToLoginTextConverter).Assembly);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true picks the busy text; false, null or a non-bool value shows the plain
        // login label.
        if (value is bool b && b)
            return s_rm.GetString("LoggingIn", CultureInfo.CurrentUICulture) ?? "Logging in...";
        return s_rm.GetString("Login", CultureInfo.CurrentUICulture) ?? "Login";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
