// Stand-in for the MauiIcons.Material package (not served here), for the App's net10.0 build: the
// icon font only matters on a screen. The Windows build uses the real package.
using Microsoft.Maui.Hosting;

namespace MauiIcons.Material
{
    public static class MauiIconsMaterialExtensions
    {
        public static MauiAppBuilder UseMaterialMauiIcons(this MauiAppBuilder builder) => builder;
    }
}
