using System;
using System.Linq;

namespace Bralalin.Windows.Core;

// Politiche: ogni policy ha un id + numero di revisione. Quando pubblichiamo
// una revisione più alta, chi aveva accettato la versione vecchia deve
// ri-consentire. L'accettazione è salvata nello stato cifrato (SecureStore).
public static class Policies
{
    public sealed record Policy(string Id, int Version, bool Required);

    /// <summary>
    /// app_scan: optional consent to send the installed-app list with the install report.
    /// </summary>
    public static readonly Policy[] All = [new("app_scan", 1, false)];

    /// <summary>
    /// Accepted when the stored revision is equal or higher; a policy with no stored entry counts
    /// as pending.
    /// </summary>
    public static bool Accepted(Policy p) =>
      SecureStore.State.AcceptedPolicies.TryGetValue(p.Id, out var v) && v >= p.Version;

    public static bool Accepted(string id) => All.FirstOrDefault(p => p.Id == id) is { } p && Accepted(p);

    public static Policy[] Pending() => [.. All.Where(p => !Accepted(p))];

    /// <summary>
    /// Changes memory only; SecureStore.Save persists it.
    /// </summary>
    public static void Accept(Policy p) => SecureStore.State.AcceptedPolicies[p.Id] = p.Version;
}
