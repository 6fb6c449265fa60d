using System.Runtime.InteropServices;

namespace LanviVo.App;

/// <summary>
/// comctl32 window subclassing, used to see the main window's messages (WM_DEVICECHANGE, tray
/// callbacks).
/// </summary>
internal static class PInvoke
{
    public delegate nint SubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll")]
    public static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll")]
    public static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);
}
