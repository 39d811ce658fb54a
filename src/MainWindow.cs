/*
 * Builds the whole window in code: a 40-pixel custom title bar, a host border whose child is
 * swapped between the login view and the shell view, and an info banner drawn over the same
 * content row. The constructor sets up the window chrome, sizes the window and wires events. It
 * then calls ApplyLanguage, which picks the login or shell view. A policy dialog is shown once the
 * root has loaded, or later from BringToFront. Each new banner message restarts a seven-second
 * timer that closes it.
 */
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Bralalin.Windows.Views;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Bralalin.Windows;

/// <summary>One window with a custom title bar: logo + "BRALALIN" on the left (so it is visible even
/// when Windows hides the caption buttons), the login/shell content below, and a floating banner
/// for transient errors.</summary>
public sealed class MainWindow : Window
{
    private readonly Grid _root = new();
    private readonly Border _host = new();
    private readonly InfoBar _banner = new()
    {
        IsClosable = true, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(24),
    };
    /// <summary>
    /// Closes the banner seven seconds after the most recent ShowBanner call.
    /// </summary>
    private readonly DispatcherTimer _bannerTimer = new() { Interval = TimeSpan.FromSeconds(7) };
    private ShellView? _shell;
    /// <summary>
    /// Guards EnsurePolicies so overlapping calls (Loaded, BringToFront, HandleLink) open at most
    /// one dialog.
    /// </summary>
    private bool _policiesShowing;

    public MainWindow()
    {
        Title = "BRALALIN";
        ExtendsContentIntoTitleBar = true;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "bralalin.ico"));
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonForegroundColor = Colors.White;
        AppWindow.TitleBar.ButtonHoverBackgroundColor = global::Windows.UI.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF);
        SizeAndCenter(1280, 820);

        var titleBar = new Grid
        {
            Height = 40, Padding = new Thickness(16, 0, 150, 0),
            // Pin LTR so the logo stays on the left regardless of the app language.
            FlowDirection = FlowDirection.LeftToRight,
        };
        titleBar.Children.Add(U.H(10,
            new Image
            {
                Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"))),
                Width = 18, Height = 18,
            },
            U.Text("BRALALIN", 13, "TextBrush", fontWeight: Microsoft.UI.Text.FontWeights.SemiBold)));
        ((StackPanel)titleBar.Children[0]).VerticalAlignment = VerticalAlignment.Center;
        // Makes this grid the window's title-bar area in place of the system caption.
        SetTitleBar(titleBar);

        _root.Background = U.B("BgBrush");
        // Row 0 sizes to the title bar, and row 1 takes all remaining height for the host and
        // banner.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(titleBar);
        Grid.SetRow(_host, 1);
        _root.Children.Add(_host);
        // The banner shares row 1 with the host and is added after it, so it draws on top of the
        // current view.
        Grid.SetRow(_banner, 1);
        _root.Children.Add(_banner);
        Content = _root;

        _bannerTimer.Tick += (_, _) => { _banner.IsOpen = false; _bannerTimer.Stop(); };
        // TryEnqueue runs ShowLogin on this window's dispatcher queue, so the view swap touches UI
        // from that queue.
        Api.SessionExpired += () => DispatcherQueue.TryEnqueue(ShowLogin);
        ApplyLanguage();
        Api.ReportInstall();
        // EnsurePolicies returns early while XamlRoot is null, so it waits for Loaded. Boot-time
        // launches skip it here and get it from BringToFront.
        _root.Loaded += (_, _) => { if (!Startup.IsStartupLaunch) EnsurePolicies(); };
    }

    /// <summary>Lands minimized (taskbar button) instead of flashing up on screen — used for the
    /// hidden boot-time launches. Double-clicking the icon later calls BringToFront.</summary>
    public void StartMinimized() => (AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize();

    // A re-launch (double-clicking the shortcut while running) just brings the window up.
    public void BringToFront()
    {
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p && p.State == Microsoft.UI.Windowing.OverlappedPresenterState.Minimized)
            p.Restore();
        Activate();
        EnsurePolicies();
    }

    // One-time acceptance of public policies; decline = exit.
    private async void EnsurePolicies()
    {
        // Also bails out before layout, when there is no XamlRoot to host a ContentDialog.
        if (_policiesShowing || _root.XamlRoot is null) return;
        var list = Policies.Pending();
        if (list.Length == 0) return;
        _policiesShowing = true;

        var stack = new StackPanel { Spacing = 16 };
        var boxes = new List<(Policies.Policy P, CheckBox B)>();
        foreach (var p in list)
        {
            var content = new StackPanel { Spacing = 2 };
            content.Children.Add(new TextBlock { Text = Loc.T($"policy.{p.Id}.title"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(new TextBlock { Text = Loc.T($"policy.{p.Id}.body"), TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
            var cb = new CheckBox { Content = content, MinWidth = 0 };
            boxes.Add((p, cb));
            stack.Children.Add(cb);
        }
        var dlg = new ContentDialog
        {
            XamlRoot = _root.XamlRoot,
            FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            Title = Loc.T("policy.title"),
            Content = new ScrollViewer { MaxHeight = 380, Content = stack },
            PrimaryButtonText = Loc.T("policy.continue"),
            CloseButtonText = Loc.T("policy.exit"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Continue is enabled only when every required policy is checked, and optional ones are
        // ignored. Example: with one required and one optional box, checking only the optional box
        // leaves it disabled.
        void Update() => dlg.IsPrimaryButtonEnabled = boxes.All(b => !b.P.Required || b.B.IsChecked == true);
        foreach (var (_, cb) in boxes) { cb.Checked += (_, _) => Update(); cb.Unchecked += (_, _) => Update(); }
        // Sets the initial state, so with no required policies Continue is enabled at once.
        Update();
        // A failing ShowAsync is swallowed and the flag is cleared, so a later EnsurePolicies call
        // can show the dialog again.
        try
        {
            var result = await dlg.ShowAsync();
            // Cleared before acting on the result, so a later call can re-check pending policies.
            _policiesShowing = false;
            // Any result other than Primary (the exit button or dismissal) ends the app.
            if (result == ContentDialogResult.Primary)
            {
                // Only checked boxes are accepted, optional ones included. The store is then
                // saved, and the install is reported again.
                foreach (var (p, cb) in boxes) if (cb.IsChecked == true) Policies.Accept(p);
                SecureStore.Save();
                Api.ReportInstall();
            }
            else Application.Current.Exit();
        }
        catch { _policiesShowing = false; }
    }

    private void SizeAndCenter(int width, int height)
    {
        var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
        var work = area.WorkArea;
        // Keeps a 40-pixel margin inside the work area and centres the window. Example: a 1366×728
        // work area keeps width 1280 and clamps height to 688, placing the window at X+43, Y+20.
        width = Math.Min(width, work.Width - 40);
        height = Math.Min(height, work.Height - 40);
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
            work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
    }

    public void ApplyLanguage()
    {
        _root.FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Api.DropNonAppSession();
        // Rebuilds the current view. Any existing shell is disposed first, so a signed-in user
        // gets a fresh ShellView.
        if (Api.IsSignedIn) ShowShell(); else ShowLogin();
    }

    public void ShowLogin()
    {
        // The old shell is disposed before being replaced and then nulled, so HandleLink cannot
        // reach it.
        _shell?.Dispose();
        _shell = null;
        _host.Child = new LoginView();
    }

    public void ShowShell()
    {
        _shell?.Dispose();
        _shell = new ShellView();
        _host.Child = _shell;
    }

    public void ShowError(string message) => ShowBanner(message, InfoBarSeverity.Error);
    public void ShowInfo(string message) => ShowBanner(message, InfoBarSeverity.Informational);
    private void ShowBanner(string message, InfoBarSeverity severity)
    {
        _banner.Severity = severity;
        _banner.Message = message;
        _banner.IsOpen = true;
        // Stop then Start restarts the countdown, giving each new message the full seven seconds.
        _bannerTimer.Stop();
        _bannerTimer.Start();
    }

    // A bralalin:// link arrived while the single instance keeps running.
    public void HandleLink(Uri link)
    {
        // Links that yield no report id are ignored. With the login view showing, _shell is null
        // and only the window is raised.
        var id = Activation.ReportId(link);
        if (id is not null)
        {
            BringToFront();
            _shell?.OpenReport(id);
        }
    }
}
