/*
 * Reports whether a bound value is present: null and empty strings give false, while whitespace
 * strings and any other object, even 0 or false, give true.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace LanviVo.App.Converters;

public class IsNotNullConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return false;
        if (value is string str)
            return !string.IsNullOrEmpty(str);
        return true;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
