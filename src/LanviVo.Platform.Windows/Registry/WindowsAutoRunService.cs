/*
 * Turns start-at-login on and off for the current user by adding or removing a value named LanviVo
 * under the HKCU Run key, pointing at this process's executable. Enable and Disable log failures
 * instead of throwing, and IsEnabled reads the registry on every access.
 */
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Platform.Windows.Registry;

public class WindowsAutoRunService : IAutoRunService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "LanviVo";
    private readonly ILogger<WindowsAutoRunService> _logger;

    public bool IsSupported => true;

    public WindowsAutoRunService(ILogger<WindowsAutoRunService> logger)
    {
        _logger = logger;
    }

    public bool IsEnabled
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            // Only the presence of the value counts; the stored path is not compared with the
            // running executable.
            return key?.GetValue(AppName) != null;
        }
    }

    public void Enable()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                _logger.LogWarning("Cannot determine executable path for auto-run");
                return;
            }

            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // The path is quoted so a path containing spaces is read as a single command.
            key?.SetValue(AppName, $"\"{exePath}\"");
            _logger.LogInformation("Auto-run enabled: {Path}", exePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enable auto-run");
        }
    }

    public void Disable()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing value is not an error, so disabling twice is harmless.
            key?.DeleteValue(AppName, throwOnMissingValue: false);
            _logger.LogInformation("Auto-run disabled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disable auto-run");
        }
    }
}
