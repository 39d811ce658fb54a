using Bralalin.Windows.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using WinRT;

namespace Bralalin.Windows;

public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Must run before any WinRT call in this custom entry point.
        ComWrappersSupport.InitializeComWrappers();
        var main = AppInstance.FindOrRegisterForKey("BRALALIN.main");
        if (!main.IsCurrent)
        {
            // Another instance is running: hand our (link) activation over and exit.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Blocks until the handoff completes so the process doesn't exit first. The handoff
            // runs on a pool thread rather than this STA thread.
            Task.Run(() => main.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        // Boot-time launch with nothing to do: exit before the WinUI host spins up.
        if (Startup.NothingToDoAtStartup) return 0;
        Application.Start(_ =>
        {
            // Lets awaits in app code resume on the UI dispatcher thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }
}
