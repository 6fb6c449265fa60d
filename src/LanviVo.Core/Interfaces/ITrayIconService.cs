/*
 * Contract for a tray icon with a tooltip, balloon messages and click notification.
 */
using System;

namespace LanviVo.Core.Interfaces
{
    public interface ITrayIconService
    {
        void Show(string tooltip);
        void Hide();
        void ShowBalloon(string title, string message);
        event EventHandler? Clicked;
        bool IsSupported { get; }
    }
}
