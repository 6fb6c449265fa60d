/*
 * Shows, updates and removes a single notification-area icon through Shell_NotifyIcon, tied to a
 * native window handle supplied by the host. Show only remembers the tooltip until ShowWithHandle
 * provides the handle; from then on the icon is added, modified on later calls, and removed by
 * Hide or Dispose. The _isVisible flag gates Hide and ShowBalloon, and the host must forward the
 * window's WM_TRAYICON messages to HandleTrayMessage for Clicked to fire.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Platform.Windows.Tray;

public class WindowsTrayIconService : ITrayIconService, IDisposable
{
    private readonly ILogger<WindowsTrayIconService> _logger;
    /// <summary>
    /// Zero until ShowWithHandle runs; every NOTIFYICONDATA copies it, and the shell identifies the
    /// icon by this handle together with uID.
    /// </summary>
    private nint _windowHandle;
    private bool _isVisible;

    // Windows message constants
    private const int WM_USER = 0x0400;
    /// <summary>
    /// Callback message the shell sends to the window for mouse activity on the icon; basing it on
    /// WM_USER keeps it clear of system message numbers.
    /// </summary>
    private const int WM_TRAYICON = WM_USER + 1;

    // Tray notification flags
    private const int NIM_ADD = 0;
    private const int NIM_MODIFY = 1;
    private const int NIM_DELETE = 2;
    private const int NIF_MESSAGE = 0x00000001;
    private const int NIF_ICON = 0x00000002;
    private const int NIF_TIP = 0x00000004;
    private const int NIF_INFO = 0x00000010;
    private const int NIIF_INFO = 0x00000001;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;

    /// <summary>
    /// Field order, types and fixed string sizes must match the shell's structure, because it is
    /// marshalled by value with Unicode strings; the buffer sizes set the truncation limits in
    /// SetTip, SetInfoTitle and SetInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint hInstance, nint lpIconName);

    public event EventHandler? Clicked;
    public bool IsSupported => true;
    private string _tooltip = "QuariVia";

    public WindowsTrayIconService(ILogger<WindowsTrayIconService> logger)
    {
        _logger = logger;
    }

    public void Show(string tooltip)
    {
        // The window handle may not be available yet at this point.
        // If we have a window handle, show now; otherwise defer.
        if (_windowHandle == 0)
        {
            _tooltip = tooltip;
            _logger.LogDebug("Show() called without window handle, deferring to ShowWithHandle()");
            return;
        }

        ShowInternal(tooltip);
    }

    /// <summary>
    /// Called when the native HWND is available.
    /// </summary>
    public void ShowWithHandle(nint hwnd, string tooltip)
    {
        _windowHandle = hwnd;
        ShowInternal(tooltip);
    }

    private void ShowInternal(string tooltip)
    {
        _tooltip = tooltip;

        try
        {
            var nid = CreateNotifyIconData();
            nid.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
            // With NIF_MESSAGE set, the shell sends this message to _windowHandle, where
            // HandleTrayMessage decodes it.
            nid.uCallbackMessage = WM_TRAYICON;
            nid.hIcon = GetDefaultIcon();
            SetTip(ref nid, tooltip);

            // A visible icon is modified, so a repeated call updates its tooltip. The return value
            // is ignored, so the icon is marked visible even if the shell rejects it.
            Shell_NotifyIcon(_isVisible ? NIM_MODIFY : NIM_ADD, ref nid);
            _isVisible = true;
            _logger.LogInformation("Tray icon shown: {Tooltip}", tooltip);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show tray icon");
        }
    }

    public void Hide()
    {
        // Prevents a delete request for an icon that was never added.
        if (!_isVisible) return;

        try
        {
            var nid = CreateNotifyIconData();
            Shell_NotifyIcon(NIM_DELETE, ref nid);
            _isVisible = false;
            _logger.LogInformation("Tray icon hidden");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to hide tray icon");
        }
    }

    public void ShowBalloon(string title, string message)
    {
        if (!_isVisible) return;

        try
        {
            var nid = CreateNotifyIconData();
            // Only NIF_INFO is set, so the modify call shows the balloon and leaves the icon and
            // tooltip as they were.
            nid.uFlags = NIF_INFO;
            nid.dwInfoFlags = NIIF_INFO;
            SetInfoTitle(ref nid, title);
            SetInfo(ref nid, message);

            Shell_NotifyIcon(NIM_MODIFY, ref nid);
            _logger.LogInformation("Tray balloon: {Title} - {Message}", title, message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to show balloon notification");
        }
    }

    public void HandleTrayMessage(nint lParam)
    {
        // The shell puts the mouse message in the low word of lParam; only a left-button release
        // raises Clicked, and every other mouse message is ignored.
        var mouseMsg = (int)(lParam & 0xFFFF);
        if (mouseMsg == WM_LBUTTONUP)
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // Removes the icon so it does not stay in the notification area after disposal; does
        // nothing if it was never shown.
        Hide();
        GC.SuppressFinalize(this);
    }

    private NOTIFYICONDATA CreateNotifyIconData()
    {
        return new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _windowHandle,
            uID = 1 // Only one tray icon per process
        };
    }

    private static nint GetDefaultIcon()
    {
        // IDI_APPLICATION = 32512
        return LoadIcon(nint.Zero, 32512);
    }

    private static void SetTip(ref NOTIFYICONDATA nid, string tip)
    {
        // TipLength max is 127 chars
        nid.szTip = tip.Length > 127 ? tip.Substring(0, 127) : tip;
    }

    private static void SetInfoTitle(ref NOTIFYICONDATA nid, string title)
    {
        // One of the 64 characters is kept for the terminating null, so a 70-character title keeps
        // its first 63.
        nid.szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title;
    }

    private static void SetInfo(ref NOTIFYICONDATA nid, string info)
    {
        // Same rule for the 256-character message buffer: a 300-character message is cut to its
        // first 255.
        nid.szInfo = info.Length > 255 ? info.Substring(0, 255) : info;
    }
}
