/*
 * Turns a string holding a JSON array of program ids into a localized sentence stating how many
 * programs a package contains.
 */
using System.Globalization;
using System.Resources;
using System.Text.Json;

namespace LanviVo.App.Converters;

public class ProgramIdsToCountSummaryConverter : IValueConverter
{
    private static readonly ResourceManager s_rm = new("LanviVo.App.Resources.Strings.AppStrings", typeof(ProgramIdsToCountSummaryConverter).Assembly);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string value becomes null here and ends with a count of 0.
        var json = value as string;
        var count = 0;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // For example, "[3,7,9]" gives 3. Malformed JSON, a non-int element or a non-array
                // is swallowed and counts as 0, and a literal null also gives 0.
                var ids = JsonSerializer.Deserialize<int[]>(json);
                count = ids?.Length ?? 0;
            }
            catch
            {
            }
        }

        return string.Format(s_rm.GetString("PackageContainsPrograms", CultureInfo.CurrentUICulture) ?? "The package contains {0} programs.", count);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
