/*
 * Defines immutable records that map the report service's JSON onto C# objects through
 * System.Text.Json, with each JsonPropertyName attribute giving the snake_case key for its
 * property. ReportSummary carries a report's list-level fields. ReportOut adds queue, error, share
 * and full-report data on top of it. ReportData nests the detailed results: categories, issues,
 * passed checks, performance and pages.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bralalin.Windows.Core;

/// <summary>
/// The status strings are kept raw, and the helper properties below compare them against fixed
/// literals.
/// </summary>
public record ReportSummary(
    [property: JsonPropertyName("id")]        string Id,
    [property: JsonPropertyName("url")]       string Url,
    [property: JsonPropertyName("lang")]      string Lang,
    [property: JsonPropertyName("channel")]   string Channel,
    [property: JsonPropertyName("status")]    string Status,
    [property: JsonPropertyName("ai_status")] string AiStatus,
    [property: JsonPropertyName("score")]     int? Score,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("finished_at")] DateTimeOffset? FinishedAt)
{
    /// <summary>
    /// True only for the exact strings "queued" or "running". Any other value, including a
    /// differently cased one, counts as not in progress.
    /// </summary>
    public bool InProgress => Status is "queued" or "running";
}

/// <summary>
/// Its positional parameters share their names with ReportSummary's properties, so the language
/// reuses the inherited properties and the base JSON names still apply to them. Report is null
/// until full report data is included.
/// </summary>
public sealed record ReportOut(
    string Id,
    string Url,
    string Lang,
    string Channel,
    string Status,
    string AiStatus,
    int? Score,
    DateTimeOffset CreatedAt,
    DateTimeOffset? FinishedAt,
    [property: JsonPropertyName("queue_position")] int? QueuePosition,
    string? Error,
    [property: JsonPropertyName("share_url")] string? ShareUrl,
    ReportData? Report
) : ReportSummary(Id, Url, Lang, Channel, Status, AiStatus, Score, CreatedAt, FinishedAt)
{
    /// <summary>
    /// Tracks AiStatus separately from Status, so a finished report can still return true here
    /// while its AI section is "pending", "batched" or "running".
    /// </summary>
    public bool AiWaiting => AiStatus is "pending" or "batched" or "running";
}

/// <summary>
/// Performance and Ai are nullable, so code reading them must handle a report that has neither
/// section.
/// </summary>
public sealed record ReportData(
    [property: JsonPropertyName("version")]      int Version,
    [property: JsonPropertyName("lang")]         string Lang,
    [property: JsonPropertyName("dir")]          string Dir,
    [property: JsonPropertyName("generated_at")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("input_url")]    string InputUrl,
    [property: JsonPropertyName("final_url")]    string FinalUrl,
    [property: JsonPropertyName("industry")]     string Industry,
    [property: JsonPropertyName("score")]        int Score,
    [property: JsonPropertyName("grade")]        string Grade,
    [property: JsonPropertyName("categories")]   List<Category> Categories,
    [property: JsonPropertyName("issues")]       List<Issue> Issues,
    [property: JsonPropertyName("passed")]       List<PassedCheck> Passed,
    [property: JsonPropertyName("performance")]  Performance? Performance,
    [property: JsonPropertyName("pages")]        List<PageRow> Pages,
    [property: JsonPropertyName("ai")]           AiSection? Ai);

public sealed record Category(
    [property: JsonPropertyName("id")]    string Id,
    [property: JsonPropertyName("name")]  string Name,
    [property: JsonPropertyName("score")] int? Score);

public sealed record Issue(
    [property: JsonPropertyName("id")]       string Id,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("title")]    string Title,
    [property: JsonPropertyName("why")]      string Why,
    [property: JsonPropertyName("fix")]      string Fix,
    [property: JsonPropertyName("evidence")] string? Evidence,
    [property: JsonPropertyName("pages")]    List<string>? Pages);

public sealed record PassedCheck(
    [property: JsonPropertyName("title")] string Title);

/// <summary>
/// The dictionaries allow null values, so a key can be present with no number or text. Error may be
/// set alongside or instead of the metric data.
/// </summary>
public sealed record Performance(
    [property: JsonPropertyName("lighthouse")]    Dictionary<string, double?>? Lighthouse,
    [property: JsonPropertyName("lab")]           Dictionary<string, string?>? Lab,
    [property: JsonPropertyName("opportunities")] List<Opportunity>? Opportunities,
    [property: JsonPropertyName("error")]         string? Error);

public sealed record Opportunity(
    [property: JsonPropertyName("title")]      string Title,
    [property: JsonPropertyName("savings_ms")] double? SavingsMs);

public sealed record PageRow(
    [property: JsonPropertyName("url")]    string Url,
    [property: JsonPropertyName("status")] int? Status,
    [property: JsonPropertyName("words")]  int? Words);
