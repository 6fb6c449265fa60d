/*
 * Builds the app host in one pass. It first loads optional JSON configuration embedded in the
 * assembly, then registers the app class, icon and toolkit extensions, fonts and a named HTTP
 * client. It then adds the Core services and view models, the App pages and popup, the Windows
 * platform implementations and the shop options to the container, and sends logging to NLog.
 * Configuration is added first because the HTTP client's base address and the options binding both
 * read builder.Configuration.
 */
using System.Reflection;
using CommunityToolkit.Maui;
using MauiIcons.Material;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using NLog.Extensions.Logging;

namespace LanviVo.App;

public static class MauiProgram
{
    public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
        // GetManifestResourceStream returns null when the assembly holds no resource of exactly
        // this name, and the app then runs with no JSON configuration.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanviVo.App.appsettings.json");
        if (stream != null)
        {
            // The builder's configuration loads a source as soon as it is added, so the stream is
            // read here, before the using disposes it at the end of the method.
            builder.Configuration.AddJsonStream(stream);
        }

        builder
            .UseMauiApp<App>()
            .UseMaterialMauiIcons()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            .Services.AddHttpClient("VitalApi", client =>
            {
                // The lambda runs each time the factory creates a VitalApi client and reads the
                // key at that moment. With no resource or no key, the fixed address is used.
                // Relative request paths are joined after the base address's last slash, so a
                // configured base needs a trailing slash to keep its final path segment.
                client.BaseAddress = new Uri(builder.Configuration["FenmeDor:BaseAddress"] ?? "https://api.service.example/");
            });
        // Singletons give one shared instance for the whole app, so state held in a service is
        // seen by every page and view model. View models, pages and the popup are transient, so
        // each resolve builds a new one with fresh state. Interface registrations let consumers
        // ask for the Core interface and receive the App implementation.
        builder.Services
            .AddSingleton<LanviVo.Core.Services.ApiService>()
            .AddSingleton<LanviVo.Core.Services.UserService>()
            .AddSingleton<LanviVo.Core.Services.DeviceService>()
            .AddSingleton<LanviVo.Core.Services.CommonService>()
            .AddSingleton<LanviVo.Core.Interfaces.ISiblingVolumeEnumerator, LanviVo.Core.Services.RemovableDrivesEnumerator>()
            .AddSingleton<LanviVo.Core.Services.FileManagerService>()
            .AddSingleton<LanviVo.Core.Services.SignalRClientService>()
            .AddSingleton<LanviVo.Core.Services.PurchaseService>()
            .AddSingleton<LanviVo.Core.Services.UploadService>()
            .AddSingleton<LanviVo.Core.Interfaces.INavigationService, LanviVo.App.Services.MauiNavigationService>()
            .AddSingleton<LanviVo.App.Services.UiCultureRefreshNotifier>()
            .AddSingleton<LanviVo.Core.Interfaces.ILocalizationService, LanviVo.App.Services.ResxLocalizationService>()
            .AddSingleton<LanviVo.Core.Interfaces.IAlertService, LanviVo.App.Services.MauiAlertService>()
            .AddSingleton<LanviVo.Core.Interfaces.IBrowserService, LanviVo.App.Services.LauncherBrowserService>()
            .AddTransient<LanviVo.Core.ViewModels.LoginViewModel>()
            .AddTransient<LanviVo.Core.ViewModels.PackageManagementViewModel>()
            .AddTransient<LanviVo.Core.ViewModels.ProgramCatalogViewModel>()
            .AddTransient<LanviVo.Core.ViewModels.DashboardViewModel>()
            .AddTransient<LanviVo.Core.ViewModels.AddDeviceViewModel>()
            .AddTransient<LanviVo.Core.ViewModels.SettingsViewModel>()
            .AddTransient<LanviVo.App.Views.LoginPage>()
            .AddTransient<LanviVo.App.Views.DashboardPage>()
            .AddTransient<LanviVo.App.Views.SettingsPage>()
            .AddTransient<LanviVo.App.Popups.AddDevicePopup>();
        // These Windows implementations are registered without any platform condition in this
        // method.
        builder.Services
            .AddSingleton<LanviVo.Core.Interfaces.IZipExtractor, LanviVo.Platform.Windows.ZipExtractor>()
            .AddSingleton<LanviVo.Core.Interfaces.ICredentialStore, LanviVo.Platform.Windows.Credentials.WindowsCredentialStore>()
            .AddSingleton<LanviVo.Core.Interfaces.IUsbDetectionService, LanviVo.Platform.Windows.Usb.WindowsUsbDetectionService>()
            .AddSingleton<LanviVo.Core.Interfaces.ITrayIconService, LanviVo.Platform.Windows.Tray.WindowsTrayIconService>()
            .AddSingleton<LanviVo.Core.Interfaces.IAutoRunService, LanviVo.Platform.Windows.Registry.WindowsAutoRunService>()
            .AddSingleton<LanviVo.Core.Interfaces.IUpdateService, LanviVo.Platform.Windows.Update.VelopackUpdateService>();
        // Binds ShopOptions to the section named by its SectionName; consumers read it through the
        // options interfaces, and a missing section leaves the option values at their defaults.
        builder.Services
            .Configure<LanviVo.Core.Options.ShopOptions>(builder.Configuration.GetSection(LanviVo.Core.Options.ShopOptions.SectionName));
        // Clearing first removes the builder's default logging providers, so log output goes only
        // to NLog, which is added next.
        builder.Logging.ClearProviders();
        builder.Logging.AddNLog();
        return builder.Build();
    }
}
