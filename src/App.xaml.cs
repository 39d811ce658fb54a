using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Bralalin.Windows;

public partial class App : Application
{
    public new static MainWindow Window { get; private set; } = null!;
    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            // Marking the error handled keeps the app running. Before OnLaunched sets Window, the
            // message is dropped.
            e.Handled = true;
            Window?.ShowError(e.Exception?.Message ?? Bralalin.Windows.Core.Loc.T("err.generic"));
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Core.Activation.RegisterProtocol();
        Core.Activation.InitToasts();
        Core.Startup.Apply();
        Window = new MainWindow();
        if (Core.Startup.IsStartupLaunch)
        {
            // An "open at startup" launch starts minimized rather than up front.
            Window.StartMinimized();
        }
        else
        {
            Window.Activate();
        }

        // A later activation (e.g. a bralalin:// link while we're already running) is
        // handled by the open window.
        var instance = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent();
        // Later activations can arrive off the UI thread, so the window work is queued onto the
        // window's dispatcher.
        instance.Activated += (_, a) => Window.DispatcherQueue.TryEnqueue(() =>
        {
            Window.BringToFront();
            Window.HandleLink(Core.Activation.LinkFrom(a));
        });
        // The launching link is handled only once the window exists.
        Window.HandleLink(Core.Activation.LinkFrom(instance.GetActivatedEventArgs()));  // a link that launched us
    }
}
