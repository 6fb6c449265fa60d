/*
 * Negates a bool in both directions, so it also works on two-way bindings; non-bool values,
 * including null, pass through unchanged.
 */
using System.Globalization;

namespace LanviVo.App.Converters;

public class InvertedBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool b)
            return value;
        return !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool b)
            return value;
        return !b;
    }
}
