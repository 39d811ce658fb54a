/*
 * Builds the home page: a form that orders a report for a URL in a chosen language, a quota line,
 * three stat cards, and lists of in-progress and recent reports. Load fetches the quota and the 50
 * latest reports together, hands the reports to the shell's watcher, then rebuilds every list.
 * Load runs on construction, whenever the watcher raises Finished, after a quota rejection, and
 * from the minute timer once the wait has passed. ShowQuota and OrderNow both decide whether the
 * order button is enabled, through _nextFree and _ordering. Dispose must run when the view is
 * discarded, or the watcher keeps calling Load.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using VirtualKey = Windows.System.VirtualKey;

namespace Bralalin.Windows.Views;

/// <summary>Home: new report URL + language, account quota, last results.</summary>
public sealed class OverviewView : UserControl, IDisposable
{
    readonly TextBox _url;
    readonly ComboBox _lang;
    readonly TextBlock _quota;
    readonly StackPanel _active, _recent;
    readonly Grid _statsGrid;
    readonly Button _go;
    readonly DispatcherQueueTimer _tick;
    // Earliest instant the account may submit again; null = free to order.
    DateTimeOffset? _nextFree;
    bool _ordering;    // an order request is in flight (locks the form)

    public OverviewView()
    {
        _url = U.Field(Loc.T("ov.new"), null, Loc.T("ov.url.ph"));
        _lang = new ComboBox { Header = Loc.T("ov.lang"), MinWidth = 190, MinHeight = 44 };
        foreach (var (code, name) in Loc.Languages)
            _lang.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        // If the current language is not in the list, FindIndex returns -1 and nothing is
        // selected; Order then falls back to Loc.Lang.
        _lang.SelectedIndex = System.Array.FindIndex(Loc.Languages, l => l.Code == Loc.Lang);
        _go = U.Brand(Loc.T("ov.go"));
        // Forced left-to-right so URLs stay readable when the UI language is right-to-left.
        _url.FlowDirection = FlowDirection.LeftToRight;

        _quota = U.Muted("");
        _active = U.V(10);
        _recent = U.V(10);
        _statsGrid = new Grid { ColumnSpacing = 16 };

        var shell = ShellView.Current;
        _go.VerticalAlignment = VerticalAlignment.Center;
        _go.Click += (_, _) => OrderNow();
        // Checking IsEnabled makes Enter obey the same lock as the button, both while an order is
        // in flight and while the quota is exhausted.
        _url.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter && _go.IsEnabled) _ = OrderNow(); };
        // Minute tick: reload once the quota wait is over, otherwise refresh the countdown.
        _tick = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _tick.Interval = TimeSpan.FromMinutes(1);
        _tick.Tick += (_, _) =>
        {
            if (_nextFree is not { } nf) return;
            // Load calls ShowQuota, which resets _nextFree, so an account that is still blocked
            // gets a fresh wait time instead of reloading every minute.
            if (nf <= DateTimeOffset.UtcNow) _ = U.Busy(null, Load);
            else _quota.Text = Loc.F("ov.quota.wait", Loc.Until(nf));
        };
        _tick.Start();
        _url.Loaded += (_, _) => _url.Focus(FocusState.Programmatic);
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(_url);
        Grid.SetColumn(_lang, 1); row.Children.Add(_lang);
        Grid.SetColumn(_go, 2); row.Children.Add(_go);
        Content = U.Page(U.V(22,
            U.V(4, U.Title(Loc.F("ov.hello", shell.Me?.DisplayName ?? "")), U.Muted(Loc.T("ov.sub"), 15)),
            new Border
            {
                Style = U.S("Card"), Background = U.B("BrandGradientSoft"), BorderBrush = U.B("BorderStrongBrush"),
                Child = U.V(14,
                    row,
                    U.H(8, U.Icon("\uE946", 14, "MutedBrush"), _quota, UsageLink()))
            },
            _statsGrid,
            _active,
            U.Section(Loc.T("ov.recent")), _recent));
        shell.Watcher.Finished += OnFinished;
        _ = U.Busy(null, Load);
    }

    private static HyperlinkButton UsageLink()
    {
        var l = new HyperlinkButton { Content = Loc.T("nav.usage"), Padding = new Thickness(6, 0, 0, 0), FontSize = 13 };
        l.Click += (_, _) => ShellView.Current.Navigate("usage");
        return l;
    }

    void OnFinished(ReportOut report) => _ = U.Busy(null, Load);

    async Task Load()
    {
        var quotaTask = Api.Quota();
        // The quota request starts before the reports are awaited, so the two calls run
        // concurrently.
        var reports = await Api.Reports(50);
        ShowQuota(await quotaTask);
        ShellView.Current.Watcher.WatchAll(reports);

        var done = reports.Where(r => !r.InProgress).ToList();
        // AddStat appends one column per call and uses the current column count as its index.
        // Clearing both collections keeps a reload at columns 0, 1 and 2 instead of growing to
        // six.
        _statsGrid.Children.Clear();
        _statsGrid.ColumnDefinitions.Clear();
        AddStat(Loc.T("ov.stat.reports"), reports.Count.ToString(), null);
        // Max over nullable scores skips nulls and returns null when every score is null, which
        // then shows "—" and the neutral text brush.
        AddStat(Loc.T("ov.stat.best"), done.Count > 0 ? done.Max(r => r.Score)?.ToString() ?? "—" : "—", done.Count > 0 ? done.Max(r => r.Score) : null);
        // The "last" card uses the first finished report in the order Api.Reports returns them.
        AddStat(Loc.T("ov.stat.last"), done.Count > 0 ? done[0].Score?.ToString() ?? "—" : "—", done.Count > 0 ? done[0].Score : null);

        _active.Children.Clear();
        var active = reports.Where(r => r.InProgress).ToList();
        if (active.Count > 0)
        {
            _active.Children.Add(U.Section(Loc.T("ov.active")));
            foreach (var r in active) _active.Children.Add(Row(r, progress: true));
        }

        _recent.Children.Clear();
        // Shows at most six finished reports; in-progress ones appear only in the active section
        // above.
        var recent = reports.Where(r => !r.InProgress).Take(6).ToList();
        if (recent.Count == 0)
            _recent.Children.Add(U.Card(U.Muted(Loc.T("ov.none"), 14), 22));
        foreach (var r in recent)
            _recent.Children.Add(Row(r, progress: false));
    }

    void AddStat(string label, string value, int? score)
    {
        // The index is read before the column is added, so the first card lands in column 0.
        var column = _statsGrid.ColumnDefinitions.Count;
        _statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var card = U.Card(U.V(4,
            U.Muted(label, 13),
            new TextBlock
            {
                Text = value, FontSize = 34, FontWeight = FontWeights.Bold,
                FontFamily = U.Res<Microsoft.UI.Xaml.Media.FontFamily>("DisplayFont"),
                Foreground = score is null ? U.B("TextBrush") : new Microsoft.UI.Xaml.Media.SolidColorBrush(U.ScoreColor(score))
            }), 18);
        Grid.SetColumn(card, column);
        _statsGrid.Children.Add(card);
    }

    void ShowQuota(Quota q)
    {
        // Cleared first so the admin and available branches leave the button unlocked.
        _nextFree = null;
        if (ShellView.Current.Me?.IsAdmin == true) _quota.Text = Loc.T("ov.quota.admin");
        else if (q.App.Available) _quota.Text = Loc.F("ov.quota.ok", q.App.Remaining, q.App.Limit);
        else
        {
            // With no time from the server, the wait is one minute, so the next timer tick reloads
            // and asks again.
            _nextFree = q.App.NextAllowedAt ?? DateTimeOffset.UtcNow.AddMinutes(1);
            _quota.Text = Loc.F("ov.quota.wait", Loc.Until(_nextFree.Value));
        }
        ApplyQuotaLock();
    }

    void ApplyQuotaLock()
    {
        // While an order is in flight the button stays as it is; afterwards
        // the quota decides whether it is enabled.
        if (!_ordering) _go.IsEnabled = _nextFree is null;
    }

    async Task OrderNow()
    {
        // Set before the order starts so that ShowQuota, which the quota handler in Order reaches
        // through Load, does not re-enable the button mid-request. Afterwards ApplyQuotaLock
        // applies whatever quota state was loaded last.
        _ordering = true;
        await U.Busy(_go, Order);
        _ordering = false;
        ApplyQuotaLock();
    }

    /// <summary>Report row: score dot + host + date/channel/language + status.</summary>
    public static UIElement Row(ReportSummary r, bool progress)
    {
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // In-progress rows show a spinner instead of a score ring, because they have no final
        // score yet.
        UIElement dot = progress
            ? new ProgressRing { IsActive = true, Width = 28, Height = 28 }
            : new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
                BorderThickness = new Thickness(3),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(U.ScoreColor(r.Score)),
                Child = new TextBlock { Text = r.Score?.ToString() ?? "—", FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
        row.Children.Add(dot);

        // U.Host(r.Url) also names the row for screen readers below, so both show the same host.
        var host = U.Text(U.Host(r.Url), 15, "TextBrush", FontWeights.SemiBold, false);
        host.FlowDirection = FlowDirection.LeftToRight;
        host.HorizontalAlignment = HorizontalAlignment.Left;
        var mid = U.V(2,
            host,
            U.Muted($"{Loc.Date(r.CreatedAt)} · {Loc.T("channel." + r.Channel)} · {r.Lang.ToUpperInvariant()}", 12));
        Grid.SetColumn(mid, 1);
        row.Children.Add(mid);

        var badge = U.StatusBadge(r.Status);
        Grid.SetColumn(badge, 2);
        row.Children.Add(badge);

        var cell = new Button
        {
            Style = U.S("GhostButton"),
            Background = U.B("SurfaceBrush"), BorderBrush = U.B("BorderBrush"),
            CornerRadius = U.Res<CornerRadius>("CardRadius"),
            Padding = new Thickness(16, 12, 16, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = row
        };
        // The accessible name joins host, localized status and the score only when there is one,
        // e.g. "host, status, 87".
        AutomationProperties.SetName(cell, $"{U.Host(r.Url)}, " +
            $"{Loc.Status(r.Status)}{(r.Score is int rs ? $", {rs}" : "")}");
        // The row captures only the report id, so clicking opens the report the shell loads for
        // that id.
        cell.Click += (_, _) => ShellView.Current.OpenReport(r.Id);
        return cell;
    }

    async Task Order()
    {
        var url = _url.Text.Trim();
        // A rough filter: at least four characters, a dot and no spaces. "ab.c" passes;
        // "localhost" and "a b.c" fail, and no request is sent.
        if (url.Length < 4 || !url.Contains('.') || url.Contains(' '))
        {
            App.Window.ShowError(Loc.T("err.url"));
            return;
        }
        var lang = (_lang.SelectedItem as ComboBoxItem)?.Tag as string ?? Loc.Lang;
        try
        {
            var r = await Api.Order(url, lang);
            // Only unfinished reports are handed to the watcher; the report page opens in both
            // cases.
            if (r.InProgress) ShellView.Current.Watcher.Watch(r.Id);
            ShellView.Current.OpenReport(r.Id);
        }
        catch (ApiException e) when (e.IsQuota)
        {
            // The wait hint is appended only when the exception carries a next-allowed time.
            var wait = e.NextAllowedAt is { } na ? " " + Loc.F("ov.quota.wait", Loc.Until(na)) : "";
            App.Window.ShowError(Loc.T("err.quota") + wait);
            // Reloading lets ShowQuota pick up the server's quota state. The button stays as it is
            // until OrderNow clears _ordering.
            await Load();
        }
    }

    public void Dispose()
    {
        // Stopping the timer and unsubscribing end both sources of background reloads.
        _tick.Stop();
        ShellView.Current.Watcher.Finished -= OnFinished;
    }
}
