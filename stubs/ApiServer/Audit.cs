// Stand-in for the BRALALIN audit engine: fetches one page and runs a handful of plain checks
// (HTTPS, a title, a meta description, one H1), then writes a short AI section from the results.
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace ApiServer;

public sealed record Category(string Id, string Name, int Score);
public sealed record Issue(string Id, string Category, string Severity, string Title, string Why, string Fix, string? Evidence, List<string> Pages);
public sealed record PassedCheck(string Title);
public sealed record PageRow(string Url, int Status, int Words);
public sealed record Performance(Dictionary<string, string> Lab);

public sealed record AuditResult(
    int Version, string Lang, string Dir, DateTimeOffset GeneratedAt, string InputUrl, string FinalUrl,
    string Industry, int Score, string Grade, List<Category> Categories, List<Issue> Issues,
    List<PassedCheck> Passed, Performance Performance, List<PageRow> Pages, object? Ai);

public static class Audit
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly (string Id, string Name)[] Categories = [("security", "Security"), ("meta", "Meta tags"), ("content", "Content")];
    private static readonly string[] SeverityOrder = ["critical", "high", "medium", "low"];
    private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    private sealed record Check(bool Ok, string Passed, Issue Issue);

    /// <summary>Throws when the address can't be fetched within the timeout.</summary>
    public static async Task<AuditResult> Run(string url, string lang)
    {
        var clock = Stopwatch.StartNew();
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        var ttfb = clock.ElapsedMilliseconds;
        var html = await resp.Content.ReadAsStringAsync();
        var final = resp.RequestMessage?.RequestUri?.ToString() ?? url;
        List<string> pages = [final];

        var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", Html).Groups[1].Value.Trim();
        var description = Regex.Matches(html, @"<meta\b[^>]*>", Html).Select(m => m.Value)
            .Where(tag => Regex.IsMatch(tag, @"name\s*=\s*[""']description[""']", Html))
            .Select(tag => Regex.Match(tag, @"content\s*=\s*[""']([^""']*)", Html).Groups[1].Value.Trim())
            .FirstOrDefault(d => d.Length > 0);
        var h1 = Regex.Matches(html, @"<h1[\s>]", Html).Count;
        var text = Regex.Replace(Regex.Replace(html, "<(script|style)\\b.*?</\\1>", " ", Html), "<[^>]+>", " ");
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

        Check[] checks =
        [
            new(final.StartsWith("https://", StringComparison.OrdinalIgnoreCase), "The site is served over HTTPS",
                new("https", "security", "high", "The site is not served over HTTPS",
                    "Browsers mark plain HTTP pages as not secure, and search engines prefer HTTPS.",
                    "Serve every page over HTTPS and redirect HTTP to it.", final, pages)),
            new(title.Length > 0, "The page has a title",
                new("title", "meta", "critical", "The page has no title",
                    "The title is the headline of the search result.",
                    "Add a unique, descriptive <title> of 50 to 60 characters.", null, pages)),
            new(description is not null, "The page has a meta description",
                new("meta_description", "meta", "medium", "The page has no meta description",
                    "Search engines often show it as the snippet under the title.",
                    "Add a <meta name=\"description\"> of 120 to 160 characters that sums up the page.", null, pages)),
            new(h1 == 1, "The page has one H1 heading",
                new("h1", "content", "medium", h1 == 0 ? "The page has no H1 heading" : "The page has several H1 headings",
                    "One H1 tells readers and search engines what the page is about.",
                    "Give the page exactly one H1 that states its main topic.", $"{h1} H1 headings found", pages)),
        ];

        Category CategoryScore(string id, string name)
        {
            var inCategory = checks.Where(c => c.Issue.Category == id).ToList();
            return new(id, name, (int)Math.Round(100.0 * inCategory.Count(c => c.Ok) / inCategory.Count));
        }
        var score = (int)Math.Round(100.0 * checks.Count(c => c.Ok) / checks.Length);
        return new AuditResult(1, lang, lang is "ar" or "he" ? "rtl" : "ltr", DateTimeOffset.UtcNow, url, final, "general",
            score, score >= 90 ? "A" : score >= 80 ? "B" : score >= 70 ? "C" : score >= 60 ? "D" : "F",
            [.. Categories.Select(c => CategoryScore(c.Id, c.Name))],
            [.. checks.Where(c => !c.Ok).Select(c => c.Issue)],
            [.. checks.Where(c => c.Ok).Select(c => new PassedCheck(c.Passed))],
            new Performance(new() { ["ttfb"] = $"{ttfb} ms" }),
            [new PageRow(final, (int)resp.StatusCode, words)],
            null);
    }

    /// <summary>The AI section, written from the checks once the report is done.</summary>
    public static object Ai(AuditResult d)
    {
        var host = new Uri(d.FinalUrl).Host;
        var issues = d.Issues.OrderBy(i => Array.IndexOf(SeverityOrder, i.Severity)).ToList();
        return new
        {
            status = "done",
            executive_summary = $"{host} passed {d.Passed.Count} of {d.Passed.Count + d.Issues.Count} checks and scores {d.Score}/100."
                + (issues.Count > 0 ? $" Start with: {issues[0].Title}." : ""),
            top_priorities = issues.Select(i => new
            {
                check_ids = new[] { i.Id }, priority = i.Severity, title = i.Title, why = i.Why, action = i.Fix,
                depends_on = "", failure_signal = $"The next report still lists \"{i.Title}\".",
                leading_indicator = "The check moves to the passed list.",
            }),
            quick_wins = issues.Where(i => i.Severity is "medium" or "low").Select(i => i.Fix),
            category_insights = d.Categories.Select(c => new { category = c.Id, note = $"{c.Name}: {c.Score}/100 of its checks passed." }),
        };
    }

    /// <summary>A plain printable page of a report, for its share link.</summary>
    public static string Page(Report r)
    {
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var d = r.Data;
        var host = Uri.TryCreate(r.Url, UriKind.Absolute, out var u) ? u.Host : r.Url;
        var body = d is null
            ? $"<p>Status: {E(r.Status)} {E(r.Error)}</p>"
            : $"<p>Score {d.Score}/100, grade {E(d.Grade)}. {E(d.FinalUrl)}, {d.GeneratedAt:yyyy-MM-dd HH:mm} UTC</p>"
              + "<h2>Issues</h2><ul>" + string.Concat(d.Issues.Select(i =>
                  $"<li><b>[{E(i.Severity)}] {E(i.Title)}</b><br>{E(i.Why)}<br>Fix: {E(i.Fix)}</li>")) + "</ul>"
              + "<h2>Passed checks</h2><ul>" + string.Concat(d.Passed.Select(p => $"<li>{E(p.Title)}</li>")) + "</ul>";
        return $"<!doctype html><html lang=\"{E(r.Lang)}\"><head><meta charset=\"utf-8\"><title>SEO report: {E(host)}</title>"
            + "<style>body{font-family:sans-serif;max-width:760px;margin:2em auto;line-height:1.5}</style></head>"
            + $"<body><h1>{E(host)}</h1>{body}</body></html>";
    }
}
