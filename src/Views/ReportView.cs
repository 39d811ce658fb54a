/*
 * Shows one audit report fetched by id and keeps it current while the audit or its AI step is
 * still running. The constructor builds a page around a single Border, then FirstLoad shows a
 * spinner and calls Load. Load fetches the report, stores it in _report and redraws only when
 * status, AI status or queue position changed, starting or stopping a four-second timer that calls
 * Load again. Render picks a progress, failure or full-report layout from static section builders
 * that read only the report data. The save and share actions work from whatever _report holds
 * last, and the share actions may replace it with the response of Api.Share; Dispose stops the
 * timer.
 */
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;

namespace Bralalin.Windows.Views;

/// <summary>One audit: progress, top priorities, categories, issues, passed, pages — plus
/// the desktop wins (save JSON/CSV, print a PDF, copy the web link).</summary>
public sealed class ReportView : UserControl, IDisposable
{
    /// <summary>
    /// Audit id passed to both Api.Report and Api.Share.
    /// </summary>
    private readonly string _id;
    /// <summary>
    /// Created from the constructing thread's dispatcher queue, so ticks run on that thread; the
    /// constructor must run on a thread that has a dispatcher queue.
    /// </summary>
    private readonly DispatcherQueueTimer _poll;
    /// <summary>
    /// Null until the first successful fetch; Load compares against it to decide on a redraw, and
    /// Save and the share actions read it.
    /// </summary>
    private ReportOut? _report;
    /// <summary>
    /// Only this Border's Child is swapped (spinner, error card, rendered report), so the page
    /// wrapper built once in the constructor keeps hosting the current content.
    /// </summary>
    private readonly Border _body = new Border();

    public ReportView(string id)
    {
        _id = id;
        // The timer is configured here but not started; Load starts it only when the fetched
        // report still needs polling.
        _poll = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _poll.Interval = TimeSpan.FromSeconds(4);
        _poll.Tick += (_, _) => U.Busy(null, Load);
        Content = U.Page(_body);
        U.Busy(null, FirstLoad);
    }

    private async Task FirstLoad()
    {
        // The spinner appears only on this first load; later polls leave the current content in
        // place until something changes.
        _body.Child = new ProgressRing { IsActive = true, Width = 48, Height = 48, Margin = new Thickness(0, 80, 0, 0) };
        // The filter catches only while nothing has been shown yet: a failed poll after a report
        // exists propagates without replacing it, while a first-load failure shows an error card
        // whose button calls FirstLoad again before rethrowing.
        try { await Load(); }
        catch when (_report is null)
        {
            _body.Child = U.Card(U.V(12, U.Muted(Loc.T("err.generic"), 14), U.Ghost(Loc.T("orders.refresh"), FirstLoad)));
            throw;
        }
    }

    private async Task Load()
    {
        ReportOut r = await Api.Report(_id);
        // Only these three fields trigger a redraw; other fields that change alone are stored in
        // _report but not drawn. Example: queued at position 3, then 2, counts as changed and
        // redraws the queue text.
        bool changed = _report is null || r.Status != _report.Status || r.AiStatus != _report.AiStatus
                       || r.QueuePosition != _report.QueuePosition;
        _report = r;
        if (changed) Render(r);
        // Polling continues while either the audit or its AI step is pending; the IsRunning check
        // keeps each tick from restarting the timer, and the timer stops once both flags are
        // false.
        if (r.InProgress || r.AiWaiting) { if (!_poll.IsRunning) _poll.Start(); }
        else _poll.Stop();
    }

    private void Render(ReportOut r)
    {
        var stack = U.V(22, Header(r));
        // Exactly one of three bodies follows the header: progress while running, a failure card
        // when the status is failed or no data came back, otherwise the full report.
        if (r.InProgress)
        {
            stack.Children.Add(Progress(r));
        }
        else if (r.Status == "failed" || r.Report is null)
        {
            // A null Error shows as empty text under the failure heading.
            stack.Children.Add(U.Card(U.V(8, U.Section(Loc.T("rep.failed")), U.Muted(r.Error ?? "", 14))));
        }
        else
        {
            var d = r.Report;
            var report = U.V(22, ScoreAndCategories(d), AiPlan(r, d), Issues(d), Passed(d), PerformanceCard(d), Pages(d));
            // Only the report sections follow the report's text direction; the header keeps the
            // app's own layout.
            report.FlowDirection = d.Dir == "rtl" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            stack.Children.Add(report);
        }
        _body.Child = stack;
    }

    private UIElement Header(ReportOut r)
    {
        var back = U.Ghost(Loc.T("rep.back"), () => { ShellView.Current.Navigate("orders"); return Task.CompletedTask; }, "\uE72B", true);
        var title = U.Title(U.Host(r.Report?.FinalUrl ?? r.Url));
        // The host name is pinned left-to-right so it reads the same inside a right-to-left
        // report.
        title.FlowDirection = FlowDirection.LeftToRight;
        title.HorizontalAlignment = HorizontalAlignment.Left;
        var sub = U.Muted($"{Loc.Date(r.CreatedAt)} · {Loc.T("channel." + r.Channel)} · {r.Lang.ToUpperInvariant()}", 13);
        var actions = U.H(8);
        // Export and share buttons exist only for finished reports with data, which is what lets
        // Save assume _report and its Report are set.
        if (r.Status == "done" && r.Report is not null)
        {
            actions.Children.Add(U.Ghost(Loc.T("rep.save.json"), () => Save("json"), "\uE74E"));
            actions.Children.Add(U.Ghost(Loc.T("rep.save.csv"), () => Save("csv"), "\uE8A5"));
            actions.Children.Add(U.Ghost(Loc.T("rep.pdf"), OpenPrintable, "\uE749"));
            actions.Children.Add(U.Ghost(Loc.T("rep.share"), CopyShareLink, "\uE71B"));
        }
        // Back and action buttons share one grid cell; right-aligning the actions puts them on the
        // same line, opposite the back button.
        var g = new Grid();
        g.Children.Add(back);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        g.Children.Add(actions);
        return U.V(14, g, U.V(4, title, sub));
    }

    private UIElement Progress(ReportOut r)
    {
        return U.Card(U.H(18,
            new ProgressRing { IsActive = true, Width = 44, Height = 44 },
            U.V(4, U.Section(Loc.Status(r.Status)), U.Muted(r.Status == "queued" && r.QueuePosition is int p
                ? Loc.F("rep.queue", p) : Loc.T("rep.working"), 14))), 22);
    }

    /// <summary>
    /// Issues sort by index in this array; a severity not listed gets -1 from Array.IndexOf and
    /// sorts before critical. OrderBy is stable, so equal severities keep their incoming order.
    /// </summary>
    private static readonly string[] SeverityOrder = { "critical", "high", "medium", "low", "info" };

    // MARK: - sections

    private static UIElement ScoreAndCategories(ReportData d)
    {
        var color = new SolidColorBrush(U.ScoreColor(d.Score));
        var ring = new Grid { Width = 150, Height = 150 };
        ring.Children.Add(new ProgressRing
        {
            IsIndeterminate = false, Value = d.Score, Width = 150, Height = 150,
            Foreground = color, Background = U.B("GlassBrush")
        });
        ring.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = d.Score.ToString(), FontSize = 44, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = color, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = Loc.F("rep.grade", d.Grade), FontSize = 13, Foreground = U.B("MutedBrush"), HorizontalAlignment = HorizontalAlignment.Center },
            }
        });

        var cats = U.V(12);
        // Blank notes are dropped and, for a category with several notes, the first wins; the
        // dictionary is keyed by each insight's Category but looked up by the category's Id, so
        // the two must match.
        var notes = (d.Ai?.CategoryInsights ?? new List<CategoryInsight>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Note))
            .GroupBy(x => x.Category)
            .ToDictionary(g => g.Key, g => g.First().Note);
        foreach (var c in d.Categories)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            row.Children.Add(U.Text(c.Name, 13, "MutedBrush"));
            // A null category score draws an empty bar and a dash instead of a number.
            var bar = new ProgressBar { Value = c.Score ?? 0, Maximum = 100, Height = 8, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(U.ScoreColor(c.Score)) };
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            var n = U.Text(c.Score?.ToString() ?? "—", 13, "TextBrush", Microsoft.UI.Text.FontWeights.SemiBold);
            Grid.SetColumn(n, 2);
            row.Children.Add(n);
            cats.Children.Add(row);
            if (notes.TryGetValue(c.Id, out var note))
                cats.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = U.B("MutedBrush"), TextWrapping = TextWrapping.Wrap });
        }

        var grid = new Grid { ColumnSpacing = 36 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(U.V(8, U.Eyebrow(Loc.T("rep.score")), ring));
        var catBlock = U.V(14, U.Section(Loc.T("rep.categories")), cats);
        Grid.SetColumn(catBlock, 1);
        grid.Children.Add(catBlock);
        return U.Card(grid, 26);
    }

    private static UIElement AiPlan(ReportOut r, ReportData d)
    {
        var ai = d.Ai;
        var header = U.H(10, U.Icon("\uEA80", 20, "A2Brush"), U.Section(Loc.T("rep.ai")));
        if (ai is null || r.AiWaiting)
        {
            // Slow means the audit finished more than ten minutes ago and the AI result is still
            // missing; with no FinishedAt it is never slow.
            bool slow = r.FinishedAt is { } fin && DateTimeOffset.UtcNow - fin > TimeSpan.FromMinutes(10);
            return U.Card(U.V(12, header, U.H(12, new ProgressRing { IsActive = true, Width = 22, Height = 22 },
                U.Muted(Loc.T(slow ? "rep.ai.slow" : "rep.ai.wait"), 14))));
        }
        if (ai.Status == "unavailable") return U.Card(U.V(12, header, U.Muted(Loc.T("rep.ai.unavailable"), 14)));
        // Any AI status other than unavailable or done shows the failure text.
        if (ai.Status != "done") return U.Card(U.V(12, header, U.Muted(Loc.T("rep.ai.failed"), 14)));

        var stack = U.V(16, header);
        if (!string.IsNullOrWhiteSpace(ai.ExecutiveSummary))
            stack.Children.Add(U.V(6, U.Eyebrow(Loc.T("rep.summary")),
                U.Text(ai.ExecutiveSummary!, 15, "TextBrush", wrap: true)));

        // Priorities are numbered from 1 in list order, and only the first one's expander starts
        // open.
        int idx = 0;
        foreach (var p in ai.TopPriorities ?? new List<PriorityItem>())
        {
            idx += 1;
            var head = U.Row(10,
                U.Text($"{idx}.", 15, "MutedBrush", Microsoft.UI.Text.FontWeights.Bold),
                U.Badge(Loc.Severity(p.Priority), U.SeverityColor(p.Priority)),
                U.Text(p.Title, 15, "TextBrush", Microsoft.UI.Text.FontWeights.SemiBold));
            // Labeled turns blank fields into empty Borders, so a priority missing some parts
            // shows only the labels it has.
            var body = U.V(12,
                Labeled(Loc.T("rep.why"), p.Why),
                Labeled(Loc.T("rep.action"), p.Action),
                Labeled(Loc.T("rep.depends"), p.DependsOn),
                Labeled(Loc.T("rep.failure"), p.FailureSignal),
                Labeled(Loc.T("rep.indicator"), p.LeadingIndicator));
            stack.Children.Add(Expand(head, body, open: idx == 1));
        }

        if (ai.QuickWins is { Count: > 0 } quick)
        {
            var q = U.V(8, U.Eyebrow(Loc.T("rep.quick")));
            foreach (var item in quick)
                q.Children.Add(U.Row(10, U.Icon("\uE73E", 14, "GreenBrush"), U.Text(item, 14, "TextBrush", wrap: true)));
            stack.Children.Add(q);
        }

        if (!string.IsNullOrWhiteSpace(ai.IndustryNotes))
            stack.Children.Add(U.V(6, U.Eyebrow(Loc.T("rep.industry")), U.Text(ai.IndustryNotes!, 14, "MutedBrush", wrap: true)));

        // Built as a plain Border rather than through U.Card so this card can take its own
        // background and border brushes.
        return new Border
        {
            Style = U.S("Card"),
            Background = U.B("BrandGradientSoft"),
            BorderBrush = U.B("BorderStrongBrush"),
            Child = stack
        };
    }

    private static UIElement Issues(ReportData d)
    {
        // The heading count is the total number of issues, before sorting.
        var card = U.V(10, U.Section(Loc.F("rep.issues", d.Issues.Count)));
        if (d.Issues.Count == 0)
            card.Children.Add(U.Card(U.Row(10, U.Icon("\uE930", 18, "GreenBrush"), U.Text(Loc.T("rep.noissues"))), 22));
        foreach (var i in d.Issues.OrderBy(i => Array.IndexOf(SeverityOrder, i.Severity)))
        {
            var head = U.Row(10,
                U.Badge(Loc.Severity(i.Severity), U.SeverityColor(i.Severity)),
                U.Text(i.Title, 14, "TextBrush", Microsoft.UI.Text.FontWeights.SemiBold));
            var body = U.V(12, Labeled(Loc.T("rep.why"), i.Why), Labeled(Loc.T("rep.fix"), i.Fix));
            if (!string.IsNullOrWhiteSpace(i.Evidence))
                body.Children.Add(U.V(4, U.Eyebrow(Loc.T("rep.evidence")), MonoBox(i.Evidence!)));
            // Affected pages are listed one per line inside the monospaced box.
            if (i.Pages is { Count: > 0 } pages)
                body.Children.Add(U.V(4, U.Eyebrow(Loc.T("rep.pages")), MonoBox(string.Join("\n", pages))));
            card.Children.Add(Expand(head, body));
        }
        return card;
    }

    private static UIElement Passed(ReportData d)
    {
        var list = U.V(6);
        foreach (var p in d.Passed)
            list.Children.Add(U.Row(10, U.Icon("\uE73E", 13, "GreenBrush"), U.Text(p.Title, 13, "MutedBrush")));
        // The passed list starts collapsed, as every Expand call here does unless told to open.
        return Expand(U.Section(Loc.F("rep.passed", d.Passed.Count)), list);
    }

    private static UIElement PerformanceCard(ReportData d)
    {
        var p = d.Performance;
        var body = U.V(12);
        if (p?.Lighthouse is { Count: > 0 } lh)
        {
            var row = U.H(12);
            foreach (var (key, value) in lh)
            {
                // Values at or below 1 are treated as fractions and scaled, others are taken as
                // already in percent: 0.87 gives 87, 92 stays 92, and null shows a dash.
                var pct = value is null ? null : (int?)Math.Round(value <= 1 ? value.Value * 100 : value.Value);
                row.Children.Add(U.Card(U.V(2, U.Muted(key, 12), U.Text(pct?.ToString() ?? "—", 22, "TextBrush", Microsoft.UI.Text.FontWeights.Bold)), 14));
            }
            body.Children.Add(row);
        }
        if (p?.Lab is { Count: > 0 } lab)
            body.Children.Add(U.Text(string.Join("   ·   ", lab.Where(x => x.Value != null).Select(x => $"{x.Key.ToUpperInvariant()} {x.Value}")), 14, "TextBrush"));
        foreach (var o in p?.Opportunities ?? new List<Opportunity>())
            body.Children.Add(U.Row(10, U.Icon("\uE7BA", 13, "AmberBrush"), U.Text(o.Title + (o.SavingsMs is { } s ? $"  (−{s / 1000.0:0.0} s)" : ""), 13, "MutedBrush")));
        // When nothing could be shown, the performance error is displayed, or a dash if there is
        // none.
        if (body.Children.Count == 0)
            body.Children.Add(U.Muted(p?.Error ?? "—", 14));
        return Expand(U.Section(Loc.T("rep.perf")), body);
    }

    private static UIElement Pages(ReportData d)
    {
        var list = U.V(6);
        foreach (var pg in d.Pages)
        {
            // Each line is the status code (or a dash), two spaces, the URL, then the word count
            // in parentheses when present.
            var line = $"{pg.Status?.ToString() ?? "—"}  {pg.Url}" + (pg.Words is { } w ? $"  ({w})" : "");
            list.Children.Add(U.Mono(line));
        }
        return Expand(U.Section(Loc.F("rep.crawled", d.Pages.Count)), list);
    }

    // MARK: - primitives

    private static UIElement Labeled(string label, string? text)
    {
        // Blank text yields an empty Border so callers can add the result unconditionally.
        if (string.IsNullOrWhiteSpace(text)) return new Border();
        return U.V(4, U.Eyebrow(label), U.Text(text, 14, "TextBrush", wrap: true));
    }

    private static Border MonoBox(string text) => new()
    {
        Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0x59, 0, 0, 0)),
        BorderBrush = U.B("BorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 10, 12, 10),
        Child = U.Mono(text)
    };

    /// <summary>
    /// Expanders start collapsed unless open is passed, and stretch so headers and bodies fill the
    /// card width.
    /// </summary>
    private static Expander Expand(object header, UIElement content, bool open = false) => new()
    {
        Header = header,
        Content = content,
        IsExpanded = open,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };

    // MARK: - desktop actions

    private Task Save(string kind)
    {
        var r = _report!;
        // Files go to the Downloads folder under the user profile, which is created if missing.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(dir);
        // The name combines host and creation date, for example bralalin-host-yyyy-MM-dd.csv, so
        // saving again the same day overwrites the earlier file of that kind.
        var name = $"bralalin-{U.Host(r.Url)}-{r.CreatedAt:yyyy-MM-dd}.{kind}";
        var path = Path.Combine(dir, name);
        if (kind == "json")
        {
            // The shared Api.Json options are copied with indentation added, so the shared
            // instance is not modified.
            var opts = new System.Text.Json.JsonSerializerOptions(Api.Json) { WriteIndented = true };
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(r.Report, opts), System.Text.Encoding.UTF8);
        }
        else
        {
            // The CSV is written as UTF-8 with a byte-order mark.
            File.WriteAllText(path, Csv(r.Report!), new System.Text.UTF8Encoding(true));
        }
        App.Window.ShowInfo(Loc.F("rep.saved", path));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every field is wrapped in quotes with inner quotes doubled and null written as empty: He
    /// said "hi" becomes "He said ""hi""".
    /// </summary>
    internal static string Quote(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    private static string Csv(ReportData d)
    {
        // Fixed header row and CRLF line endings; each issue is one row, with its pages joined by
        // spaces into a single field.
        var sb = new System.Text.StringBuilder("severity,category,id,title,why,fix,evidence,pages\r\n");
        foreach (var i in d.Issues)
            sb.Append(string.Join(",", Quote(i.Severity), Quote(i.Category), Quote(i.Id), Quote(i.Title),
                Quote(i.Why), Quote(i.Fix), Quote(i.Evidence), Quote(string.Join(" ", i.Pages ?? new List<string>()))))
              .Append("\r\n");
        return sb.ToString();
    }

    private async Task<string> ShareUrl()
    {
        // A known share URL is reused; otherwise Api.Share's response replaces the whole _report,
        // and later polls compare against that object.
        if (_report?.ShareUrl is { } existing) return existing;
        _report = await Api.Share(_id);
        return _report.ShareUrl!;
    }

    private async Task OpenPrintable()
    {
        var url = await ShareUrl();
        // The share URL is handed to U.OpenUrl; no file is produced locally.
        U.OpenUrl(url);
    }

    private async Task CopyShareLink()
    {
        // The clipboard gets plain text only, after the share URL is fetched or reused.
        var pkg = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(await ShareUrl());
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        App.Window.ShowInfo(Loc.T("rep.copied"));
    }

    /// <summary>
    /// Stops polling; without this the timer would keep fetching after the view is discarded.
    /// </summary>
    public void Dispose() => _poll.Stop();
}
