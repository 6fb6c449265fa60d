/*
 * Loads the Shell's layout from its XAML and registers the Dashboard and Settings routes, so Shell
 * navigation can open those pages by name.
 */
namespace LanviVo.App;

public partial class AppShell : global::Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        InitializeComponent();
        Microsoft.Maui.Controls.Routing.RegisterRoute("Dashboard", typeof(LanviVo.App.Views.DashboardPage));
        Microsoft.Maui.Controls.Routing.RegisterRoute("Settings", typeof(LanviVo.App.Views.SettingsPage));
    }
}
