/*
 * Turns a busy flag into save button text, taken from the AppStrings resources in the current UI
 * culture, with English fallbacks when a key is missing.
 */
using System.Globalization;
using System.Resources;

namespace LanviVo.App.Converters;

public class BoolToSaveTextConverter : IValueConverter
{
    private static readonly ResourceManager s_rm = new("LanviVo.App.Resources.Strings.AppStrings", typeof(BoolToSaveTextConverter).Assembly);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true picks the busy text; false, null or any non-bool value shows the plain
        // save label.
        if (value is bool b && b)
            return s_rm.GetString("Saving", CultureInfo.CurrentUICulture) ?? "Saving...";
        return s_rm.GetString("Save", CultureInfo.CurrentUICulture) ?? "Save";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
