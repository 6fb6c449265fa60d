/*
 * Turns an update status code into a localized label from AppStrings in the current UI culture,
 * with English fallbacks when a key is missing.
 */
using System.Globalization;
using System.Resources;

namespace LanviVo.App.Converters;

public class IntToUpdateStatusConverter : IValueConverter
{
    private static readonly ResourceManager s_rm = new("LanviVo.App.Resources.Strings.AppStrings", typeof(IntToUpdateStatusConverter).Assembly);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed int equal to 1 means an update is available; 0, 2, null or a boxed long 1
        // all show up to date.
        if (value is int i && i == 1)
            return s_rm.GetString("UpdateAvailable", CultureInfo.CurrentUICulture) ?? "Update available";
        return s_rm.GetString("UpToDate", CultureInfo.CurrentUICulture) ?? "Up to date";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
