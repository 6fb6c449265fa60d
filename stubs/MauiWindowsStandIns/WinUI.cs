// Stand-in for the two WinUI names App.cs uses, for the App's net10.0 build. On net10.0 no MAUI
// handler's platform view is a WinUI window, so the paths that use them are skipped.
namespace Microsoft.UI.Xaml
{
    public class Window
    {
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static nint GetWindowHandle(object target) => throw new PlatformNotSupportedException();
    }
}
