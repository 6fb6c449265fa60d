/*
 * Checks the XAML value converters directly through IValueConverter.Convert, with the invariant
 * culture as argument. Tests that compare localized text first set CurrentUICulture to English, so
 * the expected strings are predictable.
 */
using System.Globalization;
using LanviVo.App.Converters;
using Microsoft.Maui.Graphics;

namespace LanviVo.Tests;

public class ConverterTests
{
    private static object? Convert(Microsoft.Maui.Controls.IValueConverter converter, object? value, object? parameter = null) =>
        converter.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture);

    [Fact]
    public void ProgramIdsToCountSummary_CountsAJsonListAndReadsBlankOrMalformedAsZero()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        var converter = new ProgramIdsToCountSummaryConverter();

        // A JSON array is counted by its elements, so [3,7,9] gives 3. Whitespace-only and
        // non-JSON input both fall back to 0 instead of throwing.
        Assert.Equal("The package contains 3 programs.", Convert(converter, "[3,7,9]"));
        Assert.Equal("The package contains 0 programs.", Convert(converter, " "));
        Assert.Equal("The package contains 0 programs.", Convert(converter, "oops"));
    }

    [Fact]
    public void BoolToColorAndBoolToString_NeedExactlyOneCommaInTheParameter()
    {
        // The parameter is split on its single comma into a true colour and a false colour. A null
        // value picks the false colour, and a parameter without a comma yields Transparent.
        Assert.Equal(Colors.LimeGreen, Convert(new BoolToColorConverter(), true, "LimeGreen,Gray"));
        Assert.Equal(Color.FromArgb("#FF0000"), Convert(new BoolToColorConverter(), null, "LimeGreen,#FF0000"));
        Assert.Equal(Colors.Transparent, Convert(new BoolToColorConverter(), true, "Red"));

        // The text after the comma is trimmed, so " Login" becomes "Login". With two commas the
        // converter returns the value's own string, here "True".
        Assert.Equal("Logging in...", Convert(new BoolToStringConverter(), true, "Logging in..., Login"));
        Assert.Equal("Login", Convert(new BoolToStringConverter(), false, "Logging in..., Login"));
        Assert.Equal("True", Convert(new BoolToStringConverter(), true, "a,b,c"));
    }

    [Fact]
    public void NullZeroAndInversionChecks()
    {
        Assert.Equal(false, Convert(new InvertedBoolConverter(), true));
        // Input that is not a bool passes through unchanged.
        Assert.Equal("x", Convert(new InvertedBoolConverter(), "x"));
        // IsNotNull treats an empty string like null but treats zero as a value. IsNotZero gives
        // true for the int 2 and false for the long 2L.
        Assert.Equal(false, Convert(new IsNotNullConverter(), ""));
        Assert.Equal(true, Convert(new IsNotNullConverter(), 0));
        Assert.Equal(true, Convert(new IsNullOrEmptyConverter(), null));
        Assert.Equal(false, Convert(new IsNullOrEmptyConverter(), "a"));
        Assert.Equal(true, Convert(new IsNotZeroConverter(), 2));
        Assert.Equal(false, Convert(new IsNotZeroConverter(), 2L));
    }

    [Fact]
    public void IntToUpdateStatus_OnlyOneMeansAnUpdate()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("en");
        // Only the value 1 maps to the update text, and 2 shows as up to date.
        Assert.Equal("New firmware available!", Convert(new IntToUpdateStatusConverter(), 1));
        Assert.Equal("Up to date", Convert(new IntToUpdateStatusConverter(), 2));
    }
}
