/*
 * True only for a boxed int other than zero; null and other numeric types such as long or double
 * give false, even when nonzero.
 */
using System.Globalization;

namespace LanviVo.App.Converters;

/// <summary>True when value is an int other than zero.</summary>
public class IsNotZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int i)
            return i != 0;
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
