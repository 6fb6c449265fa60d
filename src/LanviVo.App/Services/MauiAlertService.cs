/*
 * Shows confirmation and plain alert dialogs on the first window's page, and runs the dialog call
 * on the main thread so it can be requested from any thread.
 */
using LanviVo.Core.Interfaces;

namespace LanviVo.App.Services;

public sealed class MauiAlertService : IAlertService
{
    public Task<bool> ConfirmAsync(string title, string message, string accept, string cancel)
    {
        // The page is looked up before the call is marshaled. If there is no window or page, the
        // exception reaches the caller directly instead of faulting the returned task. The task's
        // result is true when the accept button is chosen.
        var page = Application.Current?.Windows.FirstOrDefault()?.Page
                   ?? throw new InvalidOperationException("No active page available to show alert.");
        return Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlertAsync(title, message, accept, cancel));
    }

    public Task AlertAsync(string title, string message, string close = "Rendben")
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page
                   ?? throw new InvalidOperationException("No active page available to show alert.");
        return Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlertAsync(title, message, close));
    }
}
