/*
 * Immutable record tying a list of check IDs to several descriptive strings, none of them marked
 * nullable.
 */
namespace Bralalin.Windows.Core;

public sealed record PriorityItem(
    List<string> CheckIds,
    string Priority,
    string Title,
    string Why,
    string Action,
    string DependsOn,
    string FailureSignal,
    string LeadingIndicator);
