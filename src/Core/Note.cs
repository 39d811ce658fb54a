/*
 * Immutable note record with an integer Id, a read flag and an offset-aware creation time.
 */
namespace Bralalin.Windows.Core;

public sealed record Note(int Id, string Title, string Body, bool Read, DateTimeOffset CreatedAt);
