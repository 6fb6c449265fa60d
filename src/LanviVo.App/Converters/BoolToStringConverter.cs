using System.Globalization;

namespace LanviVo.App.Converters;

/// <summary>
/// Returns trueText when bool is true, falseText when false.
/// Parameter format: "TrueText,FalseText" e.g. "Logging in...,Login"
/// </summary>
public class BoolToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var texts = parameter?.ToString()?.Split(',');
        // Without exactly one comma the value's own text is shown; commas cannot appear inside
        // either text.
        if (texts is not { Length: 2 })
            return value?.ToString();

        var isTrue = value is bool b && b;
        // Null or non-bool input picks the second text.
        return (isTrue ? texts[0] : texts[1]).Trim();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
