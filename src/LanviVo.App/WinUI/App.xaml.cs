/*
 * Windows application object that refuses to run a second copy. It takes the named-mutex guard
 * first, and it initializes XAML and builds the MAUI app only when this process owns the mutex.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;

namespace LanviVo.App.WinUI;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "WinUI entry point available on all configured Windows targets.")]
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// The static field keeps the guard reachable for the process lifetime, so its mutex is not
	/// finalized while the app runs.
	/// </summary>
	private static LanviVo.App.Platforms.Windows.SingleInstanceGuard? _singleInstanceGuard;

	public App()
	{
		// Single-instance check
		_singleInstanceGuard = new LanviVo.App.Platforms.Windows.SingleInstanceGuard();
		if (!_singleInstanceGuard.IsFirstInstance)
		{
			// Another instance is running. Do not construct the MAUI host.
			System.Environment.Exit(0);
			return;
		}

		this.InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
