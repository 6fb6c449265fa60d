// Stand-in for the CommunityToolkit.Maui package (not served here), for the App's net10.0 build:
// only the members the App uses. The Windows build uses the real package.
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A view shown over the page; CloseAsync ends the task that showed it.</summary>
    public class Popup : ContentView
    {
        internal TaskCompletionSource<object?> Closed { get; } = new();

        public Task CloseAsync(CancellationToken token = default)
        {
            Closed.TrySetResult(null);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    using CommunityToolkit.Maui.Views;

    public static class PopupExtensions
    {
        /// <summary>With no screen there is nothing to draw: the popup is bound to the page and the task ends when it closes.</summary>
        public static Task<object?> ShowPopupAsync(this Page page, Popup popup)
        {
            popup.Parent = page;
            return popup.Closed.Task;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class IsStringNotNullOrEmptyConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class BoolToObjectConverter : IValueConverter
    {
        public object? TrueObject { get; set; }
        public object? FalseObject { get; set; }
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? TrueObject : FalseObject;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
