/*
 * Immutable record carrying a single device identifier string, compared by value.
 */
namespace Bralalin.Windows.Core;

public sealed record DeviceRegistered(string DeviceId);
