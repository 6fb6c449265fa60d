using System.Globalization;
using Microsoft.Maui.Graphics;

namespace LanviVo.App.Converters;

/// <summary>
/// Returns trueColor when bool is true, falseColor when false.
/// Parameter format: "TrueColor,FalseColor" e.g. "LimeGreen,Gray"
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var colors = parameter?.ToString()?.Split(',');
        // A parameter without exactly one comma, e.g. "Red" or "Red,Green,Blue", yields
        // transparent rather than throwing.
        if (colors is not { Length: 2 })
            return Colors.Transparent;

        // Null or non-bool values pick the second colour.
        var isTrue = value is bool b && b;
        var colorStr = (isTrue ? colors[0] : colors[1]).Trim();

        return ParseColor(colorStr);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static Color ParseColor(string colorStr)
    {
        if (string.IsNullOrWhiteSpace(colorStr))
            return Colors.Transparent;

        try
        {
            // Hex strings go through Color.FromArgb, e.g. "#FF0000"; other names are looked up as
            // static fields of Colors, e.g. "LimeGreen".
            if (colorStr.StartsWith('#'))
                return Color.FromArgb(colorStr);

            var colorsType = typeof(Colors);
            var field = colorsType.GetField(colorStr, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (field?.GetValue(null) is Color color)
                return color;

            return Colors.Transparent;
        }
        catch
        {
            return Colors.Transparent;
        }
    }
}
