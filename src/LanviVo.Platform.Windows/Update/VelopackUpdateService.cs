/*
 * Checks for, downloads and applies application updates with Velopack from a release feed URL, but
 * only when the app runs from a Velopack installation; otherwise each operation is skipped and the
 * version reads "dev". _pendingUpdate and _isDownloaded carry state between calls:
 * CheckForUpdateAsync replaces the pending update and clears the downloaded flag,
 * DownloadUpdateAsync fetches it, and ApplyUpdateAsync downloads it if still needed before
 * restarting. Download and apply check the feed themselves when nothing is pending, so neither
 * needs a prior check.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;
using LanviVo.Core.Interfaces;

namespace LanviVo.Platform.Windows.Update;

public class VelopackUpdateService : IUpdateService
{
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly string _updateUrl;
    /// <summary>
    /// Set by a check and left null when the feed has nothing newer; later download and apply calls
    /// reuse it.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    private bool _isDownloaded;

    /// <summary>
    /// True only once a download has completed for the update that is currently pending.
    /// </summary>
    public bool IsUpdateReady => _isDownloaded && _pendingUpdate != null;

    public string CurrentVersion
    {
        get
        {
            try
            {
                // A run without a Velopack install, or any failure while reading the version,
                // reports "dev" instead of throwing.
                if (!IsVelopackInstalled()) return "dev";
                var mgr = new UpdateManager(_updateUrl);
                return mgr.CurrentVersion?.ToString() ?? "dev";
            }
            catch
            {
                return "dev";
            }
        }
    }

    public VelopackUpdateService(ILogger<VelopackUpdateService> logger, string updateUrl = "https://updates.example/releases/")
    {
        _logger = logger;
        _updateUrl = updateUrl;
    }

    public async Task<bool> CheckForUpdateAsync()
    {
        try
        {
            _logger.LogInformation("Checking for updates at {Url}...", _updateUrl);
            if (!IsVelopackInstalled())
            {
                _logger.LogDebug("App is not installed via Velopack, skipping update check");
                return false;
            }
            var mgr = new UpdateManager(_updateUrl);
            _pendingUpdate = await mgr.CheckForUpdatesAsync();
            // A fresh check discards any earlier download, so a later apply downloads again.
            _isDownloaded = false;
            if (_pendingUpdate != null)
            {
                _logger.LogInformation("Update available: {Version}", _pendingUpdate.TargetFullRelease.Version);
                return true;
            }
            _logger.LogDebug("No updates available");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Update check failed");
            // Check failures are logged and reported as no update, whereas download and apply
            // rethrow.
            return false;
        }
    }

    public async Task DownloadUpdateAsync(IProgress<double>? progress = null)
    {
        try
        {
            if (!IsVelopackInstalled())
            {
                _logger.LogWarning("Cannot download updates outside Velopack installation");
                return;
            }
            var mgr = new UpdateManager(_updateUrl);
            if (_pendingUpdate == null)
            {
                _pendingUpdate = await mgr.CheckForUpdatesAsync();
                if (_pendingUpdate == null)
                {
                    _logger.LogDebug("No update to download");
                    return;
                }
            }

            _logger.LogInformation("Downloading update {Version} silently...", _pendingUpdate.TargetFullRelease.Version);
            // Velopack reports percent from 0 to 100; dividing by 100 gives the caller a 0 to 1
            // fraction, e.g. 45 becomes 0.45.
            await mgr.DownloadUpdatesAsync(_pendingUpdate, p => progress?.Report(p / 100.0));
            _isDownloaded = true;
            _logger.LogInformation("Update {Version} downloaded and ready to apply", _pendingUpdate.TargetFullRelease.Version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download update");
            throw;
        }
    }

    public async Task ApplyUpdateAsync(IProgress<double> progress)
    {
        try
        {
            if (!IsVelopackInstalled())
            {
                _logger.LogWarning("Cannot apply updates outside Velopack installation");
                return;
            }
            var mgr = new UpdateManager(_updateUrl);
            if (_pendingUpdate == null)
            {
                _pendingUpdate = await mgr.CheckForUpdatesAsync();
                if (_pendingUpdate == null)
                {
                    _logger.LogWarning("No update available to apply");
                    return;
                }
            }

            if (!_isDownloaded)
            {
                _logger.LogInformation("Downloading update {Version}...", _pendingUpdate.TargetFullRelease.Version);
                await mgr.DownloadUpdatesAsync(_pendingUpdate, p => progress.Report(p / 100.0));
                _isDownloaded = true;
            }

            _logger.LogInformation("Applying update and restarting...");
            // Hands the downloaded package to Velopack, which applies it and restarts the app.
            mgr.ApplyUpdatesAndRestart(_pendingUpdate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update");
            throw;
        }
    }

    private bool IsVelopackInstalled()
    {
        try
        {
            // A locator that cannot be determined throws InvalidOperationException, which is
            // treated as not installed.
            return VelopackLocator.Current is not null;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
