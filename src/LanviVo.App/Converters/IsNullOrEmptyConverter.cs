/*
 * Reports whether a bound value is absent: null and empty strings give true, while whitespace
 * strings and any other object, even 0 or false, give false.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace LanviVo.App.Converters;

public class IsNullOrEmptyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return true;
        if (value is string str)
            return string.IsNullOrEmpty(str);
        return false;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
