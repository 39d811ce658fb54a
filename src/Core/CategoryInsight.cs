/*
 * Immutable record pairing a category with a note, compared by value.
 */
namespace Bralalin.Windows.Core;

public sealed record CategoryInsight(string Category, string Note);
