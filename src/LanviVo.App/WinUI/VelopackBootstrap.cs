/*
 * Custom entry point that runs Velopack's startup handling before WinUI starts, then constructs
 * App on the UI thread.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Threading;
using Velopack;
using WinRT;

namespace LanviVo.App.WinUI;

internal class VelopackBootstrap
{
    [STAThread]
    private static int Main(string[] args)
    {
        VelopackApp.Build().Run();

        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            // This is set before App is constructed, so awaits in app code resume on the WinUI
            // dispatcher thread.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new global::LanviVo.App.WinUI.App();
        });
        return 0;
    }
}
