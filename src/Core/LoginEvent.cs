/*
 * Immutable login event record in which only Event and CreatedAt are non-nullable.
 */
namespace Bralalin.Windows.Core;

public sealed record LoginEvent(string Event, string? Method, string? Ip, string? Country, string? UserAgent, DateTimeOffset CreatedAt);
