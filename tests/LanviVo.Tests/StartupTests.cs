/*
 * Builds the real host through MauiProgram.CreateMauiApp and checks its wiring: configuration
 * values, the named HTTP client's base address, the application and the shell in its window, and
 * each page's binding context. Each test builds its own host, so no services are shared between
 * tests.
 */
using LanviVo.App;
using LanviVo.App.Popups;
using LanviVo.App.Views;
using LanviVo.Core.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace LanviVo.Tests;

public class StartupTests
{
    [Fact]
    public void CreateMauiApp_ResolvesTheAppItsShellAndThePages()
    {
        var services = MauiProgram.CreateMauiApp().Services;

        Assert.Equal("https://api.devicecloud.example/signalr", services.GetRequiredService<IConfiguration>()["FenmeDor:HubUrl"]);
        Assert.Equal(new Uri("https://api.service.example/"), services.GetRequiredService<IHttpClientFactory>().CreateClient("VitalApi").BaseAddress);
        var app = Assert.IsType<App.App>(services.GetRequiredService<IApplication>());
        // A null activation state is enough for the app to create its window.
        var window = ((IApplication)app).CreateWindow(null);
        Assert.IsType<AppShell>(((Microsoft.Maui.Controls.Window)window).Page);
        Assert.IsType<LoginViewModel>(services.GetRequiredService<LoginPage>().BindingContext);
        Assert.IsType<DashboardViewModel>(services.GetRequiredService<DashboardPage>().BindingContext);
        Assert.IsType<AddDeviceViewModel>(services.GetRequiredService<AddDevicePopup>().BindingContext);
    }

    [Fact]
    public async Task Shell_NavigatesToTheDashboardRoute()
    {
        var services = MauiProgram.CreateMauiApp().Services;
        var app = services.GetRequiredService<IApplication>();
        var shell = (AppShell)((Microsoft.Maui.Controls.Window)app.CreateWindow(null)).Page!;

        // The absolute route resolves to the page registered under Dashboard, which is why the
        // location below ends in DashboardPage.
        await shell.GoToAsync("//Dashboard");

        Assert.Equal("//Dashboard/DashboardPage", shell.CurrentState.Location.OriginalString);
    }
}
