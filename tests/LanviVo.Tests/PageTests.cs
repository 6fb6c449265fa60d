/*
 * Builds the real MAUI pages and popup with view models from TestApp, then checks the visual tree
 * for controls showing the bound values. StartApp must run first so the application resources the
 * XAML refers to exist. The pages are then built directly, without navigation.
 */
using LanviVo.App;
using LanviVo.App.Popups;
using LanviVo.App.Views;
using LanviVo.Core.Interfaces;
using LanviVo.Core.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace LanviVo.Tests;

public class PageTests
{
    /// <summary>The App's resources (converters, colours) as the pages find them at run time.</summary>
    private static void StartApp() => MauiProgram.CreateMauiApp().Services.GetService(typeof(IApplication));

    /// <summary>
    /// Walks every descendant of the element, so nested controls are found and then filtered by
    /// type.
    /// </summary>
    private static IEnumerable<T> All<T>(Element page) => page.GetVisualTreeDescendants().OfType<T>();

    [Fact]
    public async Task Pages_ConstructWithTheirViewModelsAndShowBoundValues()
    {
        StartApp();
        await using var app = await TestApp.StartAsync(server: false);

        var login = new LoginPage(app.Get<LoginViewModel>());
        Assert.Contains(All<Button>(login), b => b.Text == "Login");
        Assert.Contains(All<Entry>(login), e => e.Placeholder == "Email");

        var dashboardViewModel = app.Get<DashboardViewModel>();
        var dashboard = new DashboardPage(dashboardViewModel);
        // Opening a new package and naming it makes an entry bound to that name appear.
        dashboardViewModel.PackagePanel.CreatePackageCommand.Execute(null);
        dashboardViewModel.PackagePanel.EditingPackageName = "Evening";
        Assert.Contains(All<Label>(dashboard), l => l.Text == "No USB device attached");
        Assert.Contains(All<Entry>(dashboard), e => e.Text == "Evening");

        var settings = new SettingsPage(new SettingsViewModel(NullLogger<SettingsViewModel>.Instance, app.Get<ILocalizationService>()));
        Assert.Contains(All<Label>(settings), l => l.Text == "VitalMobil");

        var addDeviceViewModel = app.Get<AddDeviceViewModel>();
        var popup = new AddDevicePopup(addDeviceViewModel);
        // Pasting a whole serial into part one makes the popup's other entry show the split second
        // half.
        addDeviceViewModel.SerialPart1 = "VB000003-AAAA0003";
        Assert.Contains(All<Entry>(popup), e => e.Text == "AAAA0003");
    }
}
