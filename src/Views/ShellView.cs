using System;
using System.Linq;
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Bralalin.Windows.Views;

/// <summary>The signed-in shell: left navigation with the profile at its edge (workspace-style sidebar,
/// collapsible to an icon rail), a visible top bar with notifications, and page navigation.</summary>
public sealed class ShellView : UserControl, IDisposable
{
    /// <summary>
    /// This is assigned in the constructor, so the most recently built shell is the one other views
    /// reach.
    /// </summary>
    public static ShellView Current { get; private set; } = null!;
    public Profile? Me { get; private set; }
    public ReportWatcher Watcher { get; } = new();

    private readonly NavigationView _nav;
    private readonly Border _page;
    private readonly PersonPicture _avatar;
    private readonly TextBlock _name, _email;
    private readonly InfoBadge _badge;
    private readonly StackPanel _notes;

    public ShellView()
    {
        _nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsSettingsVisible = false,
            OpenPaneLength = 260,
            IsTitleBarAutoPaddingEnabled = false,
        };
        _page = new Border();
        _avatar = new PersonPicture { Width = 40, Height = 40 };
        _name = U.Text("", 14, "TextBrush", FontWeights.SemiBold);
        _email = U.Muted("", 12);
        _badge = new InfoBadge { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 2, 0) };
        _notes = U.V(10);
        Current = this;

        // Profile header at the top of the sidebar.
        _nav.PaneHeader = new Border
        {
            Padding = new(16, 8, 16, 16),
            Child = U.H(12, _avatar, U.V(0, _name, _email)),
        };

        // Top-level destinations.
        foreach (var (key, glyph) in new[] { ("overview", "\uE80F"), ("orders", "\uE8FD"), ("usage", "\uEC4A"), ("logins", "\uE81C"), ("profile", "\uE77B") })
        {
            _nav.MenuItems.Add(new NavigationViewItem
            {
                Content = Loc.T($"nav.{key}"),
                Tag = key,
                Icon = new FontIcon { Glyph = glyph },
            });
        }
        _nav.FooterMenuItems.Add(new NavigationViewItem { Content = Loc.T("nav.settings"), Tag = "settings", Icon = new FontIcon { Glyph = "\uE713" } });
        // Sign-out runs an action and never becomes the selected item.
        _nav.FooterMenuItems.Add(new NavigationViewItem { Content = Loc.T("nav.signout"), Tag = "signout", Icon = new FontIcon { Glyph = "\uE7E8" }, SelectsOnInvoked = false });
        _nav.ItemInvoked += (_, e) =>
        {
            if (e.InvokedItemContainer?.Tag is string tag) Navigate(tag);
        };

        // Top bar: notification bell (flyout) pinned right, plus the page host.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The top bar sizes to its content and the page takes the remaining height.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(TopBar());
        Grid.SetRow(_page, 1);
        grid.Children.Add(_page);
        _nav.Content = grid;
        Content = _nav;

        Watcher.Finished += _ => RefreshNotifications();
        // Constructors cannot await, so start-up runs as a discarded task.
        _ = Start();
    }

    private UIElement TopBar()
    {
        // Ghost, not Brand: the notice may be dismissed without reading, so avoid the loud primary
        // treatment (UI calm). The unread count still renders on the badge.
        var bell = new Button { Style = U.S("GhostButton"), Padding = new(10, 8, 10, 8), Content = U.Icon("\uEA8F", 18) };
        bell.Flyout = new Flyout { Content = NotesPanel(), Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        AutomationProperties.SetName(bell, Loc.T("bell.title"));
        // The badge stacks top-right over the bell without stealing its clicks.
        return new Grid { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 8, 28, 0), Children = { bell, _badge } };
    }

    private UIElement NotesPanel()
    {
        // Flyouts measure-then-arrange, so the list MUST be viewport-bounded: Width for breadth,
        // MaxHeight + ScrollViewer for notifications beyond the screen height. The header lives
        // INSIDE the scroller so "Mark all" travels with its list instead of scrolling away.
        var markAll = new HyperlinkButton { Content = Loc.T("bell.markAll"), Padding = new(0) };
        markAll.Click += (_, _) => _ = U.Busy(markAll, async () => { await Api.MarkRead(null); await RefreshNotifications(); });
        markAll.HorizontalAlignment = HorizontalAlignment.Right;
        return new ScrollViewer
        {
            Width = 380,
            MaxHeight = 480,
            Content = U.V(14, new Grid
            {
                Children =
                {
                    U.Section(Loc.T("bell.title")),
                    markAll,
                },
            }, _notes),
        };
    }

    private async System.Threading.Tasks.Task Start()
    {
        await U.Busy(null, async () =>
        {
            try
            {
                // From the run-key logon, the network often comes up a few seconds after the app — retry the
                // profile briefly rather than dropping to a half-loaded shell over the network error.
                for (int attempt = 0; Startup.IsStartupLaunch && attempt < 24; attempt++)
                {
                    try { Me = await Api.Profile(); break; }
                    catch (ApiException e) when (e.IsNetwork) { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5)); }
                }
                // ??= skips the request when the retry loop already succeeded. On a normal launch
                // this is the only fetch.
                Me ??= await Api.Profile();
                ShowMe();
            }
            finally { if (_page.Child is null) Navigate("overview"); }
            // This is not reached when the profile request throws, because the exception leaves
            // after the finally block.
            await RefreshNotifications();
        });
    }

    public void ShowMe()
    {
        if (Me is null) return;
        _avatar.DisplayName = Me.DisplayName; _avatar.Initials = Me.Initials;
        _name.Text = Me.DisplayName; _email.Text = Me.Email;
    }

    /// <summary>Update the cached profile (after editing it) and refresh the header bar.</summary>
    public void SetProfile(Profile p) { Me = p; ShowMe(); }

    public async System.Threading.Tasks.Task RefreshNotifications()
    {
        var notes = await Api.Notifications();
        // The badge counts every unread notice, while the list below shows at most 30, so the
        // badge can exceed the visible unread rows.
        var unread = notes.Count(n => !n.Read);
        _badge.Value = unread;
        _badge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;

        _notes.Children.Clear();
        // An empty list gets a placeholder so the flyout is not blank.
        if (notes.Count == 0) _notes.Children.Add(U.Muted(Loc.T("bell.empty"), 14));
        foreach (var n in notes.Take(30))
        {
            _notes.Children.Add(new Border
            {
                Padding = new(12), CornerRadius = new(10),
                Background = U.B(n.Read ? "GlassBrush" : "Surface2Brush"),
                Child = U.V(4,
                    !n.Read
                        ? U.Row(8, U.Badge(Loc.T("bell.new"), U.Res<global::Windows.UI.Color>("A2")),
                            U.Text(n.Title, 14, "TextBrush", FontWeights.SemiBold))
                        : U.Text(n.Title, 14, "TextBrush", FontWeights.SemiBold),
                    U.Text(n.Body, 13, "MutedBrush"),
                    U.Text(Loc.Date(n.CreatedAt), 11, "DimBrush")),
            });
        }
    }

    /// <summary>Navigate to a section. <paramref name="arg"/> is a report id for the report page.</summary>
    public void Navigate(string key, string? arg = null)
    {
        // Sign-out leaves the current page in place and hands control to the login screen.
        if (key == "signout")
        {
            _ = U.Busy(null, async () => { await Api.SignOut(); ReportWatcher.Forget(); App.Window.ShowLogin(); });
            return;
        }
        (_page.Child as IDisposable)?.Dispose();
        _page.Child = key switch
        {
            "orders" => new OrdersView(),
            "usage" => new UsageView(),
            "report" when arg is not null => new ReportView(arg),
            "logins" => new LoginsView(),
            "profile" => new ProfileView(),
            "settings" => new SettingsView(),
            _ => new OverviewView(),
        };
        // Report pages have no menu entry, so Orders is highlighted for them.
        var menuKey = key == "report" ? "orders" : key;
        // Footer items are included so Settings can be highlighted. With no match, null clears the
        // selection.
        _nav.SelectedItem = _nav.MenuItems.Concat(_nav.FooterMenuItems).OfType<NavigationViewItem>()
            .FirstOrDefault(i => (string?)i.Tag == menuKey);
    }

    public void OpenReport(string id) => Navigate("report", id);

    public void Dispose()
    {
        (_page.Child as IDisposable)?.Dispose();
        Watcher.Dispose();
    }
}
