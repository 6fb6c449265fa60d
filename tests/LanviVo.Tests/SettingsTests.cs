/*
 * Exercises SettingsViewModel's update command, auto-run toggle and language picker against
 * in-memory IUpdateService and IAutoRunService implementations that count calls, with localization
 * taken from a TestApp started without a server. Each test starts its own app and builds a fresh
 * view model through Open, so no counters or flags carry over between tests. The update tests set
 * Available, Fails or IsUpdateReady first, run CheckAndApplyUpdateCommand, then read the status
 * text, progress and counters. The last test calls VelopackUpdateService directly, outside an
 * installed app.
 */
using System.Globalization;
using LanviVo.App.Views;
using LanviVo.Core.Interfaces;
using LanviVo.Core.ViewModels;
using LanviVo.Platform.Windows.Update;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Controls;

namespace LanviVo.Tests;

public class SettingsTests
{
    /// <summary>
    /// The settable flags choose which branch the view model takes, and Checks and Applied count
    /// calls so a test can prove whether a check happened and whether apply ran.
    /// </summary>
    private sealed class UpdateHost : IUpdateService
    {
        public bool Available { get; set; }
        public bool IsUpdateReady { get; set; }
        public bool Fails { get; set; }
        public int Checks { get; private set; }
        public int Applied { get; private set; }
        public string CurrentVersion => "1.2.3";

        /// <summary>
        /// Counts every check before returning Available, which lets the failure test see two
        /// checks after two presses.
        /// </summary>
        public Task<bool> CheckForUpdateAsync() { Checks++; return Task.FromResult(Available); }
        public Task DownloadUpdateAsync(IProgress<double>? progress = null) => Task.CompletedTask;

        public Task ApplyUpdateAsync(IProgress<double> progress)
        {
            // Throws before reporting or counting, so Applied stays 0 on the failure path.
            if (Fails) throw new HttpRequestException("feed unreachable");
            // The single report of 0.5 is what the view model turns into the "Downloading update:
            // 50" status text.
            progress.Report(0.5);
            Applied++;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Holds only the last state set through Enable or Disable, so the toggle test can read what
    /// the view model called.
    /// </summary>
    private sealed class AutoRunHost : IAutoRunService
    {
        public bool IsEnabled { get; private set; }
        public bool IsSupported => true;
        public void Enable() => IsEnabled = true;
        public void Disable() => IsEnabled = false;
    }

    private static (SettingsViewModel, UpdateHost, AutoRunHost) Open(TestApp app)
    {
        var (update, autoRun) = (new UpdateHost(), new AutoRunHost());
        // The view model gets the app's own localization service, so a culture it sets is visible
        // through app.Get in the language test.
        return (new SettingsViewModel(NullLogger<SettingsViewModel>.Instance, app.Get<ILocalizationService>(), autoRun, update), update, autoRun);
    }

    [Fact]
    public async Task Update_NoneAvailable_SaysSo()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, update, _) = Open(app);

        await settings.CheckAndApplyUpdateCommand.ExecuteAsync(null);

        Assert.Equal("You are using the latest version.", settings.UpdateStatusMessage);
        // With Available false, the command stops after the check and never applies.
        Assert.Equal(0, update.Applied);
    }

    [Fact]
    public async Task Update_Available_IsAppliedWithItsProgress()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, update, _) = Open(app);
        update.Available = true;

        await settings.CheckAndApplyUpdateCommand.ExecuteAsync(null);

        Assert.Equal(1, update.Applied);
        // This is polled rather than asserted at once because the reported value may reach the
        // view model after the command's task completes.
        await TestApp.Eventually(() => settings.UpdateProgress == 0.5);
        Assert.StartsWith("Downloading update: 50", settings.UpdateStatusMessage);
        // IsUpdating must be cleared again once apply returns.
        Assert.False(settings.IsUpdating);
    }

    [Fact]
    public async Task Update_Failure_ShowsTheErrorAndTheNextPressChecksAgain()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, update, _) = Open(app);
        update.Available = update.Fails = true;

        await settings.CheckAndApplyUpdateCommand.ExecuteAsync(null);
        Assert.Equal("The update failed. Please try again later.", settings.UpdateStatusMessage);
        // A failure resets UpdateAvailable, so the next press starts with a fresh check, which the
        // count of 2 below confirms.
        Assert.False(settings.UpdateAvailable);

        await settings.CheckAndApplyUpdateCommand.ExecuteAsync(null);
        Assert.Equal(2, update.Checks);
    }

    [Fact]
    public async Task Update_AlreadyDownloaded_IsAppliedAtOnce()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, update, _) = Open(app);
        update.IsUpdateReady = true;

        await settings.CheckAndApplyUpdateCommand.ExecuteAsync(null);

        // A ready update skips the check entirely: zero checks and one apply.
        Assert.Equal((0, 1), (update.Checks, update.Applied));
        Assert.Equal("Installing the update and restarting...", settings.UpdateStatusMessage);
    }

    [Fact]
    public async Task StartWithWindows_EnablesAndDisablesAutoRun()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, _, autoRun) = Open(app);

        // Assigning the property alone must call Enable or Disable, with no command involved.
        settings.AutoRunEnabled = true;
        Assert.True(autoRun.IsEnabled);
        settings.AutoRunEnabled = false;
        Assert.False(autoRun.IsEnabled);
    }

    [Fact]
    public async Task PickingALanguage_SetsTheCulture()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, _, _) = Open(app);

        // Choosing the option must switch the service culture, the thread's UI culture and the
        // bound button text together.
        settings.SelectedLanguageOption = settings.LanguageOptions.Single(o => o.Code == "hu");

        Assert.Equal("hu", app.Get<ILocalizationService>().CurrentCulture);
        Assert.Equal("hu", CultureInfo.CurrentUICulture.Name);
        Assert.Equal("Frissítések keresése", settings.UpdateButtonText);
    }

    [Fact]
    public async Task SettingsPage_ListsTheLanguagesByTitle()
    {
        await using var app = await TestApp.StartAsync(server: false);
        var (settings, _, _) = Open(app);

        // Exactly one Picker is expected in the page's visual tree.
        var picker = new SettingsPage(settings).GetVisualTreeDescendants().OfType<Picker>().Single();

        // Items must match the option titles in the same order.
        Assert.Equal(settings.LanguageOptions.Select(o => o.Title), picker.Items);
    }

    [Fact]
    public async Task Velopack_OutsideAnInstalledApp_ReportsNoUpdate()
    {
        var velopack = new VelopackUpdateService(NullLogger<VelopackUpdateService>.Instance);

        // Outside an installed app, the check returns false instead of throwing, and nothing is
        // marked ready.
        Assert.False(await velopack.CheckForUpdateAsync());
        Assert.False(velopack.IsUpdateReady);
    }
}
