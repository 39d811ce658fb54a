using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bralalin.Windows.Core;

/// <summary>Token di accesso, refresh e device.</summary>
public sealed record Tokens(string AccessToken, string RefreshToken, int ExpiresIn, string? DeviceToken = null);

/// <summary>Riga del picker utenti.</summary>
public sealed record DevUser(string Email, string Name, bool IsAdmin);

/// <summary>Elenco degli utenti del picker.</summary>
public sealed record DevUsers(List<DevUser> Users);

/// <summary>Profilo utente dal portale.</summary>
public sealed record Profile(
    string Id,
    string Email,
    string Name,
    string Lang,
    bool IsAdmin,
    string? Phone,
    string? Company,
    string? Position,
    string? OrgEmail,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt,
    int UnreadNotifications,
    int ReportsCount,
    DateTimeOffset? EmailVerifiedAt)
{
    /// <summary>
    /// Blank or whitespace Name falls back to the text before '@' in Email, e.g. "ab.cd@host" gives
    /// "ab.cd"; an Email without '@' is used whole. Computed only, never serialized.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Email.Split('@')[0] : Name;

    /// <summary>
    /// Uppercased first letters of at most two space-separated words: "ab cd ef" gives "AB", one
    /// word gives one letter, an empty DisplayName gives "".
    /// </summary>
    [JsonIgnore]
    public string Initials => new string(DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2)
        .Select(w => char.ToUpperInvariant(w[0]))
        .ToArray());
}

/// <summary>Stato quota invio per canale.</summary>
public sealed record QuotaChannel(
    int WindowHours,
    DateTimeOffset? NextAllowedAt,
    bool Available,
    int Limit = 1,
    int Remaining = 0);

/// <summary>Reply without a body.</summary>
public sealed record Unit;
