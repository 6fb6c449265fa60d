/*
 * The MAUI application root connects platform services to the UI. The constructor subscribes to
 * USB-change and tray-click events once. When the main window is created, it initializes the API
 * service, starts SignalR, subclasses the native window so its messages reach the USB and tray
 * services, and then starts an hourly background update check. Closing the window cancels that
 * loop, hides the tray icon and disposes SignalR. The update service's IsUpdateReady flag is
 * shared by the update loop and the tray-click handler.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using LanviVo.App.Converters;
using LanviVo.App.Services;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Models.Messages;
using LanviVo.Core.Services;
using LanviVo.Platform.Windows.Tray;
using LanviVo.Platform.Windows.Usb;
using MauiApplication = Microsoft.Maui.Controls.Application;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace LanviVo.App;

public partial class App : MauiApplication
{
    private readonly ILogger<App> _logger;
    private readonly ApiService _apiService;
    private readonly SignalRClientService _signalRService;
    private readonly IUsbDetectionService _usbDetectionService;
    private readonly ITrayIconService _trayIconService;
    private readonly IUpdateService _updateService;
    private CancellationTokenSource? _updateCheckCts;

    public App(
        ILogger<App> logger,
        ApiService apiService,
        SignalRClientService signalRService,
        IUsbDetectionService usbDetectionService,
        ITrayIconService trayIconService,
        IUpdateService updateService,
        ILocalizationService localizationService,
        UiCultureRefreshNotifier uiCultureRefresh)
    {
        InitializeComponent();
        // Stores the notifier as an application resource under the key "UiCulture". This happens
        // after InitializeComponent has loaded the XAML resources.
        Resources["UiCulture"] = uiCultureRefresh;
        _logger = logger;
        _apiService = apiService;
        _signalRService = signalRService;
        _usbDetectionService = usbDetectionService;
        _trayIconService = trayIconService;
        _updateService = updateService;
        _localizationService = localizationService;
        // Both subscriptions are made once here, before any window exists, so they are never
        // duplicated when CreateWindow runs.
        WireUsbDetection();
        WireTrayIcon();
        _logger.LogInformation("LanviVo MAUI application starting");
    }

    protected override MauiWindow CreateWindow(IActivationState? activationState)
    {
        var window = new MauiWindow(new AppShell());

        // The steps run in order, and each awaits the previous one. The native handle used by
        // HookWindowMessages is read from the window's handler at this point.
        window.Created += async (s, e) =>
        {
            _logger.LogInformation("Main window created, initializing services...");
            await _apiService.InitializeAsync();
            await StartSignalRAsync();
            HookWindowMessages(window);
            StartPeriodicUpdateCheck();
        };

        window.Destroying += async (s, e) =>
        {
            _logger.LogInformation("Main window closing");
            // The token source is null if Created never reached StartPeriodicUpdateCheck, hence
            // the null-conditional call.
            _updateCheckCts?.Cancel();
            _trayIconService.Hide();
            await _signalRService.DisposeAsync();
        };

        window.MinimumWidth = 900;
        window.MinimumHeight = 600;

        return window;
    }

    private async Task StartSignalRAsync()
    {
        try
        {
            await _signalRService.StartAsync();
            _logger.LogInformation("SignalR started successfully");
        }
        catch (Exception ex)
        {
            // A SignalR start failure is only logged, so window setup continues with the message
            // hook and the update check.
            _logger.LogWarning(ex, "Failed to start SignalR on startup, will retry on login");
        }
    }

    private void StartPeriodicUpdateCheck()
    {
        _updateCheckCts = new CancellationTokenSource();
        // The loop is not awaited. Cancellation is caught inside it, so the discarded task does
        // not surface an exception.
        _ = RunUpdateCheckLoopAsync(_updateCheckCts.Token);
    }

    private async Task RunUpdateCheckLoopAsync(CancellationToken ct)
    {
        try
        {
            // The first check happens 30 seconds after startup, and the do-while runs later checks
            // after each hourly tick. For example, checks run at 0:00:30, about 1:00:30, and so
            // on. Cancel ends the loop during either the delay or the wait.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            do
            {
                await CheckAndDownloadUpdateAsync();
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Update check loop cancelled");
        }
    }

    private async Task CheckAndDownloadUpdateAsync()
    {
        try
        {
            // Once an update has been downloaded, later ticks do nothing, so the same update is
            // not fetched again.
            if (_updateService.IsUpdateReady)
                return;

            var updateAvailable = await _updateService.CheckForUpdateAsync();
            if (!updateAvailable)
                return;

            _logger.LogInformation("Update available — downloading silently...");

            // Balloons are shown only where the tray is supported; the download runs either way.
            if (_trayIconService.IsSupported)
            {
                _trayIconService.ShowBalloon(
                    _localizationService.GetString("TrayTooltip"),
                    _localizationService.GetString("TrayBalloonDownloading"));
            }

            await _updateService.DownloadUpdateAsync();
            _logger.LogInformation("Update downloaded and ready");

            if (_trayIconService.IsSupported)
            {
                _trayIconService.ShowBalloon(
                    _localizationService.GetString("TrayTooltip"),
                    _localizationService.GetString("TrayBalloonReady"));
            }
        }
        catch (Exception ex)
        {
            // The failure is swallowed, so the loop keeps running and retries on the next hourly
            // tick.
            _logger.LogWarning(ex, "Automatic update check/download failed");
        }
    }

    private void WireTrayIcon()
    {
        _trayIconService.Clicked += (_, _) =>
        {
            // When an update is ready, a click applies it instead of restoring the window. Its
            // progress reports are not observed, and its task is not awaited.
            if (_updateService.IsUpdateReady)
            {
                _logger.LogInformation("Tray clicked with update ready — applying and restarting");
                _ = _updateService.ApplyUpdateAsync(new Progress<double>());
                return;
            }

            // The window list and the native handle are accessed on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // If no window exists, the click is ignored.
                if (Windows.Count == 0)
                    return;

                var handler = Windows[0].Handler;
                if (handler?.PlatformView is Microsoft.UI.Xaml.Window platformWindow)
                {
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(platformWindow);
                    ShowWindow(hwnd, 9);
                    SetForegroundWindow(hwnd);
                }
            });
        };
    }

    private void WireUsbDetection()
    {
        _usbDetectionService.DeviceChanged += (_, args) =>
        {
            _logger.LogInformation("USB device {State}: {Name}", args.State, args.Disk.Name);
            // Messages are sent on the main thread so recipients can update the UI directly. Any
            // state other than Arrived is treated as a disconnect.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (args.State == UsbStateChange.Arrived)
                {
                    WeakReferenceMessenger.Default.Send(new UsbConnectedMessage(args.Disk.Name));
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new UsbDisconnectedMessage(args.Disk.Name));
                }
            });
        };
    }

    /// <summary>
    /// Kept in a field so the delegate stays referenced while native code holds a pointer to it.
    /// </summary>
    private PInvoke.SubclassProc? _wndProcDelegate;

    private void HookWindowMessages(MauiWindow window)
    {
        // Without a native WinUI window, neither the message hook nor the tray icon is set up.
        if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow)
            return;

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(platformWindow);
        nuint subclassId = 1;
        // Every window message goes first to the Windows USB service, then, if it is the tray
        // message, to the tray service. It is then passed to DefSubclassProc so the window's
        // normal processing continues.
        _wndProcDelegate = (hWnd, msg, wParam, lParam, _, _) =>
        {
            if (_usbDetectionService is WindowsUsbDetectionService usb)
            {
                usb.ProcessWindowMessage(hWnd, msg, wParam, lParam);
            }
            const uint WM_TRAYICON = 0x0400 + 1;
            if (msg == WM_TRAYICON && _trayIconService is WindowsTrayIconService trayIcon)
            {
                trayIcon.HandleTrayMessage(lParam);
            }
            return PInvoke.DefSubclassProc(hWnd, msg, wParam, lParam);
        };
        PInvoke.SetWindowSubclass(hwnd, _wndProcDelegate, subclassId, 0);
        _logger.LogInformation("Windows message hook installed for USB detection");

        if (_trayIconService is WindowsTrayIconService trayIcon)
        {
            // The tray icon is tied to the same window handle whose messages this subclass
            // forwards.
            trayIcon.ShowWithHandle(hwnd, "VitalMobil");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Assigned in the constructor and used only for the tray balloon texts.
    /// </summary>
    private readonly ILocalizationService _localizationService;
}
