/*
 * Builds the usage page from one Api.Usage(30) call and rebuilds it on three triggers:
 * construction, a one-minute timer tick, and the shell watcher's Finished event, each routed
 * through Busy with Load. Load swaps the whole content of _body, so every refresh replaces the
 * page rather than patching it. A ProgressRing in _body marks "nothing loaded yet", and Load's
 * error handling keys off that marker. The static helpers turn the Usage result into cards, box
 * strips, slot rows, a stacked daily chart and totals. Dispose must be called to stop the timer
 * and detach from the watcher, which otherwise keeps calling Load on this view.
 */
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static Bralalin.Windows.Ui.U;
using Color = Windows.UI.Color;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HAlign = Microsoft.UI.Xaml.HorizontalAlignment;
using VAlign = Microsoft.UI.Xaml.VerticalAlignment;

namespace Bralalin.Windows.Views;

/// <summary>
/// The usage page: the shared allowance with its boxes and used slots, the website's and the
/// app's share of it, the daily history chart and the totals. It reloads every minute and
/// whenever an extraction finishes.
/// </summary>
public sealed class UsageView : UserControl, IDisposable
{
    private readonly Border _body = new();
    private readonly DispatcherQueueTimer _refresh;

    public UsageView()
    {
        Content = Page(_body);
        // The spinner is also the marker that Load's catch filter tests, so it must be in place
        // before the first Load runs.
        _body.Child = new ProgressRing { IsActive = true, Width = 40, Height = 40, Margin = new Thickness(0, 80, 0, 0) };
        _refresh = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _refresh.Interval = TimeSpan.FromMinutes(1);
        // Every tick rebuilds the full page from a fresh request.
        _refresh.Tick += (_, _) => Busy(null, Load);
        _refresh.Start();
        // A finished extraction is new usage.
        ShellView.Current.Watcher.Finished += OnFinished;
        Busy(null, Load);
    }

    private void OnFinished(ReportOut report) => Busy(null, Load);

    /// <summary>
    /// Putting the spinner back re-arms Load's catch filter, so a retry that fails again shows the
    /// error card again instead of leaving a spinning ring.
    /// </summary>
    private Task Retry()
    {
        _body.Child = new ProgressRing { IsActive = true, Width = 40, Height = 40, Margin = new Thickness(0, 80, 0, 0) };
        return Load();
    }

    private async Task Load()
    {
        Usage u;
        // The catch runs only while the spinner is still showing, which means the first load or a
        // retry. If a later refresh fails, the page already on screen stays as it is and the
        // exception goes on to the caller.
        try { u = await Api.Usage(30); }
        catch (Exception) when (_body.Child is ProgressRing)
        {
            _body.Child = Card(V(12, Muted(Loc.T("err.generic"), 14), Ghost(Loc.T("orders.refresh"), Retry)), 22);
            // Rethrowing lets the caller see the failure even after the error card has been shown.
            throw;
        }
        var page = V(22, V(4, Title(Loc.T("nav.usage")), Muted(Loc.T("use.sub"), 15)));
        if (u.Unlimited)
            page.Children.Add(Card(Text(Loc.T("use.unlimited")), 16));
        page.Children.Add(AllowanceCard(u));
        page.Children.Add(Columns(18,
            ShareCard(Loc.T("use.web"), Loc.F("use.webshare", u.Web.Limit), u.Web, u.Unlimited,
                boxes: true,
                pitch: u.Unlimited || u.Web.Available || u.Allowance.Remaining <= 0 ? null
                       : Loc.F("use.webfull", u.Web.Limit, u.Allowance.Remaining)),
            ShareCard(Loc.T("use.app"), Loc.F("use.appshare", u.App.Limit), u.App, u.Unlimited, false, null)));
        page.Children.Add(Card(V(14, Section(Loc.F("use.history", u.Days)),
            Chart(u.Daily), Legend()), 22));
        page.Children.Add(Totals(u.Totals));
        page.Children.Add(Muted(Loc.F("use.note", u.Allowance.WindowHours), 13));
        _body.Child = page;
    }

    /// The shared allowance: its boxes, its status line and the list of slots in use, each
    /// with the time it frees again.
    private static UIElement AllowanceCard(Usage u)
    {
        var ch = u.Allowance;
        var slotList = V(8);
        // An empty slot list gets a placeholder line so the section is never blank.
        if (ch.Slots.Count == 0) slotList.Children.Add(Muted(Loc.T("use.noslots"), 13));
        foreach (var s in ch.Slots) slotList.Children.Add(SlotRow(s));
        return Card(V(12, Section(Loc.T("use.allowance")),
            Muted(Loc.F("use.allowance.sub",
                ch.Limit, ch.WindowHours, u.Web.Limit), 13),
            Boxes(ch, u.Unlimited),
            StatusRow(ch, u.Unlimited),
            Eyebrow(Loc.T("use.slots")),
            slotList), 22);
    }

    /// One share's card: its cap, optionally its boxes, and its status line. The pitch, when
    /// set, is shown as a highlighted note below.
    private static UIElement ShareCard(string title, string sub, UsageChannel ch, bool unlimited,
        bool boxes, string pitch)
    {
        var body = V(12, Section(title), Muted(sub, 13));
        if (boxes) body.Children.Add(Boxes(ch, unlimited));
        body.Children.Add(StatusRow(ch, unlimited));
        if (pitch is not null)
            body.Children.Add(new Border
            {
                Background = B("BrandGradientSoft"), BorderBrush = B("BorderStrongBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10), Child = Text(pitch, 13)
            });
        return Card(body, 22);
    }

    /// One box per order the limit allows. The most recent slots fill the boxes, coloured by
    /// the channel that used them; the rest are drawn empty. An unlimited account shows all
    /// boxes empty.
    private static UIElement Boxes(UsageChannel ch, bool unlimited)
    {
        // Only the last Limit entries of Slots are drawn. With Limit 5 and 7 slots, slots 2 to 6
        // fill boxes 0 to 4.
        var used = unlimited ? new List<UsageSlot>() : ch.Slots.TakeLast(ch.Limit).ToList();
        var grid = new Grid { ColumnSpacing = 8, Height = 14 };
        // The box count comes from Limit alone, so a limit of 0 gives an empty grid.
        for (var i = 0; i < ch.Limit; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 90 });
            var box = new Border { CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                BorderBrush = B("BorderBrush") };
            box.Background = i < used.Count
                ? B(used[i].Channel == "web" ? "A2Brush" : "A3Brush")
                : B("GlassBrush");
            Grid.SetColumn(box, i);
            grid.Children.Add(box);
        }
        // Used is capped at Limit so the spoken count never reads more than the number of boxes,
        // such as "7 of 5".
        AutomationProperties.SetName(grid, Loc.F("use.used", Math.Min(ch.Used, ch.Limit), ch.Limit));
        return grid;
    }

    /// The status line of one channel: used of limit, then either what is left to spend or
    /// when the next order frees. An unlimited account always shows what is left.
    private static UIElement StatusRow(UsageChannel ch, bool unlimited)
    {
        // An unlimited account is never blocked, whatever Available says.
        var blocked = !unlimited && !ch.Available;
        var grid = new Grid();
        grid.Children.Add(Text(Loc.F("use.used", Math.Min(ch.Used, ch.Limit), ch.Limit),
            15, "TextBrush", FontWeights.SemiBold));
        var badge = blocked
            ? Badge(Loc.F("use.next", ch.NextAllowedAt is { } t ? Loc.Date(t) : ""), Res<Color>("Amber"))
            : Badge(Loc.F("use.left", ch.Remaining), Res<Color>("Green"));
        badge.HorizontalAlignment = HAlign.Right;
        grid.Children.Add(badge);
        return grid;
    }

    private static UIElement SlotRow(UsageSlot s)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // As in Boxes, any channel that is not "web" counts as app.
        var web = s.Channel == "web";
        grid.Children.Add(new Rectangle
        {
            Width = 8, Height = 8, RadiusX = 2, RadiusY = 2,
            Fill = B(web ? "A2Brush" : "A3Brush"), VerticalAlignment = VAlign.Center
        });
        var hostText = Text(Host(s.Url), 14, "TextBrush", FontWeights.SemiBold);
        // Host names are forced left-to-right so they keep their order in right-to-left layouts.
        hostText.FlowDirection = FlowDirection.LeftToRight;
        hostText.HorizontalAlignment = HAlign.Left;
        var stack = V(2, hostText,
            Muted(Loc.T(web ? "use.legend.web" : "use.legend.app") + " · " + Loc.Date(s.CreatedAt), 12));
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        var frees = Text(Loc.F("use.frees", Loc.Date(s.FreesAt)), 12, "CyanBrush");
        frees.VerticalAlignment = VAlign.Center;
        Grid.SetColumn(frees, 2);
        grid.Children.Add(frees);
        var host = new Button { Style = S("GhostButton"), HorizontalAlignment = HAlign.Stretch,
            Padding = new Thickness(12, 8, 12, 8), Content = grid };
        host.HorizontalContentAlignment = HAlign.Stretch;
        AutomationProperties.SetName(host, Host(s.Url) + ", " + Loc.F("use.frees", Loc.Date(s.FreesAt)));
        // Clicking a slot row opens the report that used that slot.
        var id = s.ReportId;
        host.Click += (_, _) => ShellView.Current.OpenReport(id);
        return host;
    }

    /// One column per day, stacked by channel, oldest on the left. The scale is the busiest
    /// day in the window so the shape stays readable.
    private static UIElement Chart(List<UsageDay> days)
    {
        // The floor of 1 keeps the bar heights finite when every day is zero.
        var max = Math.Max(1, days.Max(d => d.Total));
        var chart = new Grid { ColumnSpacing = 4, RowSpacing = 6 };
        // The row is 190 units tall: at most 170 for bars, with the rest left for the count label
        // above them.
        chart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(190) });
        chart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < days.Count; i++)
        {
            var d = days[i];
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var col = new StackPanel { VerticalAlignment = VAlign.Bottom, Spacing = 4 };
            if (d.Total > 0)
                col.Children.Add(new TextBlock { Text = d.Total.ToString(), FontSize = 11,
                    Foreground = B("MutedBrush"), HorizontalAlignment = HAlign.Center });
            var stack = new StackPanel { MaxWidth = 24, CornerRadius = new CornerRadius(5, 5, 2, 2) };
            // A vertical StackPanel lays its children out top to bottom, so failed sits on top,
            // app in the middle and web at the base. Each part is 170·n/max high, with a minimum
            // of 2. For example, if max is 10 and n is 3, the part is 51 units.
            foreach (var (n, brush) in new (int, Microsoft.UI.Xaml.Media.Brush)[]
            {
                (d.Failed, new SolidColorBrush(Color.FromArgb(56, 255, 255, 255))), (d.App, B("A3Brush")), (d.Web, B("A2Brush"))
            })
                if (n > 0)
                    stack.Children.Add(new Rectangle { Height = Math.Max(2, 170.0 * n / max), Fill = brush });
            // A day with no orders gets a 2-unit baseline so its column is still visible.
            if (d.Total == 0)
                stack.Children.Add(new Rectangle { Height = 2, Fill = B("BorderBrush") });
            col.Children.Add(stack);
            Grid.SetColumn(col, i);
            chart.Children.Add(col);
            // A date label goes on every fifth day and spans up to five columns, cut short at the
            // end. With 28 days, the label at i = 25 spans 3 columns.
            if (i % 5 == 0)
            {
                var tick = new TextBlock
                {
                    Text = DateTime.ParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                             .ToString("d MMM", Loc.Culture),
                    FontSize = 11, Foreground = B("DimBrush"), TextWrapping = TextWrapping.NoWrap
                };
                Grid.SetRow(tick, 1);
                Grid.SetColumn(tick, i);
                Grid.SetColumnSpan(tick, Math.Min(5, days.Count - i));
                chart.Children.Add(tick);
            }
        }
        // Screen readers get only the days that have orders, each given as web + app + failed.
        AutomationProperties.SetName(chart, string.Join(", ", days.Where(d => d.Total > 0)
            .Select(d => $"{d.Date}: {d.Web} + {d.App} + {d.Failed}")));
        return chart;
    }

    private static UIElement Legend() => H(18,
        LegendItem("A2Brush", Loc.T("use.legend.web")), LegendItem("A3Brush", Loc.T("use.legend.app")),
        LegendItem("", Loc.T("use.legend.failed"), custom: new SolidColorBrush(Color.FromArgb(56, 255, 255, 255))));

    /// <summary>
    /// When custom is given it takes priority, and the brush name is ignored, which is why Legend
    /// passes an empty one.
    /// </summary>
    internal static UIElement LegendItem(string brush, string text, Microsoft.UI.Xaml.Media.Brush? custom = null)
    {
        return H(6, new Rectangle
        {
            Width = 10, Height = 10, RadiusX = 3, RadiusY = 3,
            Fill = custom ?? B(brush), VerticalAlignment = VAlign.Center
        }, Muted(text, 13));
    }

    private static UIElement Totals(UsageTotals t)
    {
        // Each figure is a small card with a label and a large bold number. The five cards share
        // one row through Columns.
        UIElement Kpi(string label, int value) => Card(V(4, Muted(label, 12),
            new TextBlock { Text = value.ToString(), FontSize = 28, FontWeight = FontWeights.Bold,
                Foreground = B("TextBrush") }), 16);
        return Columns(12, Kpi(Loc.T("use.t.orders"), t.Orders), Kpi(Loc.T("use.t.web"), t.Web),
            Kpi(Loc.T("use.t.app"), t.App), Kpi(Loc.T("use.t.failed"), t.Failed),
            Kpi(Loc.T("use.t.cached"), t.Cached));
    }

    public void Dispose()
    {
        // Stopping the timer and removing the handler together ensure nothing calls Load after
        // disposal.
        _refresh.Stop();
        ShellView.Current.Watcher.Finished -= OnFinished;
    }
}
