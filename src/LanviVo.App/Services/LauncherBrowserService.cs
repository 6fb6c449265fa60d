/*
 * Opens a URL string in the platform's launcher after parsing it into a Uri.
 */
using Microsoft.Maui.ApplicationModel;
using LanviVo.Core.Interfaces;

namespace LanviVo.App.Services;

public sealed class LauncherBrowserService : IBrowserService
{
    public Task OpenUrlAsync(string url) => Launcher.Default.OpenAsync(new Uri(url));
}
