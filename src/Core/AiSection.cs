/*
 * Immutable record of a status with optional text and lists; an omitted CategoryInsights defaults
 * to null.
 */
namespace Bralalin.Windows.Core;

public sealed record AiSection(
    string Status,
    string? ExecutiveSummary,
    List<PriorityItem>? TopPriorities,
    List<string>? QuickWins,
    string? IndustryNotes,
    string? Reason,
    string? Error,
    List<CategoryInsight>? CategoryInsights = null
);
