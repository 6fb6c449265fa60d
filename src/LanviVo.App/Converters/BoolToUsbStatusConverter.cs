/*
 * Turns a connection flag into a USB status line, taken from the AppStrings resources in the
 * current UI culture, with English fallbacks when a key is missing.
 */
using System.Globalization;
using System.Resources;

namespace LanviVo.App.Converters;

public class BoolToUsbStatusConverter : IValueConverter
{
    private static readonly ResourceManager s_rm = new("LanviVo.App.Resources.Strings.AppStrings", typeof(BoolToUsbStatusConverter).Assembly);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true reads as connected; false, null or any non-bool value reads as not
        // connected.
        if (value is bool b && b)
            return s_rm.GetString("UsbConnected", CultureInfo.CurrentUICulture) ?? "✓ USB connected";
        return s_rm.GetString("UsbNotConnected", CultureInfo.CurrentUICulture) ?? "✗ USB not connected";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
