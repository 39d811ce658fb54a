// Stand-in for the BRALALIN REST API: its whole state, in memory. It starts empty but for two
// seeded test accounts, one of them an admin.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ApiServer;

public sealed class User
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string Email { get; init; }
    public string Name { get; set; } = "";
    public byte[]? PasswordHash { get; init; }
    public byte[]? Salt { get; init; }
    public bool IsAdmin { get; init; }
    /// <summary>A test account: listed by /auth/dev/users and signed in by /auth/dev/login.</summary>
    public bool Seeded { get; init; }
    public string? Phone { get; set; }
    public string? Company { get; set; }
    public string? Position { get; set; }
    public string? OrgEmail { get; set; }
    public string Lang { get; set; } = "en";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
}

public sealed record Session(string UserId, string Method);
public sealed record Device(string Id, string UserId, byte[] PublicKey);
public sealed record LoginEvent(string UserId, string Event, string Method, string? Ip, string? UserAgent, DateTimeOffset CreatedAt);

public sealed class Note
{
    public required int Id { get; init; }
    public required string UserId { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public bool Read { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
}

public sealed class Report
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string UserId { get; init; }
    public required string Url { get; init; }
    public required string Lang { get; init; }
    public required string Channel { get; init; }
    public string Status { get; set; } = "queued";
    public string AiStatus { get; set; } = "pending";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public int? QueuePosition { get; set; }
    public string? Error { get; set; }
    public string? ShareToken { get; set; }
    public AuditResult? Data { get; set; }
    /// <summary>Served from a recent report: done at once, and never counted against the quota.</summary>
    public bool Cached { get; init; }
}

public sealed record Slot(string ReportId, string Url, string Channel, DateTimeOffset CreatedAt, DateTimeOffset FreesAt);
public sealed record Channel(int WindowHours, int Limit, int Remaining, DateTimeOffset? NextAllowedAt, bool Available, int Used, List<Slot> Slots);

public sealed class State
{
    /// <summary>A shared allowance in a rolling window: the website may use WebShare of it, the apps all.</summary>
    public const int Allowance = 5, WebShare = 2, WindowHours = 24;

    public List<User> Users { get; } = [];
    public Dictionary<string, Session> Sessions { get; } = [];
    public List<Device> Devices { get; } = [];
    public List<LoginEvent> Logins { get; } = [];
    public List<Note> Notes { get; } = [];
    public List<Report> Reports { get; } = [];
    /// <summary>The bodies of POST /installs, by install_id.</summary>
    public ConcurrentDictionary<string, JsonObject> Installs { get; } = new();

    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    private int _noteId;

    /// <summary>The update on offer: a generated payload, signed with this server's own Ed25519 key.</summary>
    public string LatestVersion { get; }
    public byte[] UpdatePayload { get; } = RandomNumberGenerator.GetBytes(64 * 1024);
    public string UpdateSignature { get; }

    public State(string latestVersion)
    {
        LatestVersion = latestVersion;
        Users.Add(new User { Email = "admin@example.com", Name = "Test Admin", IsAdmin = true, Seeded = true });
        Users.Add(new User { Email = "user@example.com", Name = "Test User", Seeded = true });
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(new SecureRandom()));
        var digest = SHA256.HashData(UpdatePayload);
        signer.BlockUpdate(digest, 0, digest.Length);
        UpdateSignature = Convert.ToBase64String(signer.GenerateSignature());
    }

    public User? FindUser(string? email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public static bool PasswordMatches(User u, string? password) =>
        u.PasswordHash is { } hash && password is not null
        && CryptographicOperations.FixedTimeEquals(hash, Hash(password, u.Salt!));

    // ---- Tokens ----

    /// <summary>Starts a session: an HS256 JWT for the app, a refresh token, and a login event.</summary>
    public object SignIn(User u, string method, HttpContext h)
    {
        Record(u.Id, "login", method, h);
        return Tokens(new Session(u.Id, method));
    }

    public void Record(string userId, string ev, string method, HttpContext h) =>
        Logins.Add(new LoginEvent(userId, ev, method, h.Connection.RemoteIpAddress?.ToString(),
            h.Request.Headers.UserAgent.ToString(), DateTimeOffset.UtcNow));

    public object Tokens(Session session)
    {
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Sessions[refresh] = session;
        const int expiresIn = 900;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var head = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = session.UserId, aud = "app", iat = now, exp = now + expiresIn }));
        var access = $"{head}.{body}.{B64(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes($"{head}.{body}")))}";
        return new { access_token = access, refresh_token = refresh, expires_in = expiresIn };
    }

    /// <summary>The user of a valid, unexpired "Bearer" access token for the app; null for anything else.</summary>
    public User? FromBearer(string? header)
    {
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var parts = header[7..].Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var expected = HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"));
            if (!CryptographicOperations.FixedTimeEquals(expected, System.Buffers.Text.Base64Url.DecodeFromChars(parts[2]))) return null;
            using var doc = JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]));
            var claims = doc.RootElement;
            if (claims.GetProperty("aud").GetString() != "app"
                || claims.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var sub = claims.GetProperty("sub").GetString();
            return Users.FirstOrDefault(u => u.Id == sub);
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string B64(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    // ---- Account ----

    public void Notify(string userId, string title, string body) =>
        Notes.Add(new Note { Id = ++_noteId, UserId = userId, Title = title, Body = body });

    public object Profile(User u) => new
    {
        id = u.Id, email = u.Email, name = u.Name, lang = u.Lang, is_admin = u.IsAdmin,
        phone = u.Phone, company = u.Company, position = u.Position, org_email = u.OrgEmail,
        created_at = u.CreatedAt,
        last_login_at = Logins.Where(l => l.UserId == u.Id && l.Event == "login").Select(l => (DateTimeOffset?)l.CreatedAt).Max(),
        unread_notifications = Notes.Count(n => n.UserId == u.Id && !n.Read),
        reports_count = Reports.Count(r => r.UserId == u.Id),
        email_verified_at = (DateTimeOffset?)null,
    };

    // ---- Quota ----

    /// <summary>
    /// The user's orders in the rolling window, failed and cached ones left out: the shared
    /// allowance, the website's share of it and the apps' share. An admin is unlimited.
    /// </summary>
    public (Channel Allowance, Channel Web, Channel App) Quota(User u)
    {
        var since = DateTimeOffset.UtcNow.AddHours(-WindowHours);
        var counted = Reports.Where(r => r.UserId == u.Id && !r.Cached && r.Status != "failed" && r.CreatedAt > since)
            .OrderBy(r => r.CreatedAt).ToList();
        var web = counted.Where(r => r.Channel == "web").ToList();
        var app = counted.Where(r => r.Channel != "web").ToList();
        var left = Math.Max(0, Allowance - counted.Count);
        var webLeft = Math.Min(left, Math.Max(0, WebShare - web.Count));
        DateTimeOffset? FirstFree(List<Report> slots) => slots.Count == 0 ? null : slots[0].CreatedAt.AddHours(WindowHours);
        var allowanceNext = left == 0 ? FirstFree(counted) : null;
        // The website waits for its own share and, when that is full too, for the allowance.
        var webNext = new[] { web.Count >= WebShare ? FirstFree(web) : null, allowanceNext }.Max();

        Channel Make(int limit, int remaining, List<Report> used, DateTimeOffset? next) => new(
            WindowHours, limit, u.IsAdmin ? limit : remaining, u.IsAdmin || remaining > 0 ? null : next,
            u.IsAdmin || remaining > 0, used.Count,
            [.. used.Select(r => new Slot(r.Id, r.Url, r.Channel, r.CreatedAt, r.CreatedAt.AddHours(WindowHours)))]);
        return (Make(Allowance, left, counted, allowanceNext), Make(WebShare, webLeft, web, webNext), Make(Allowance, left, app, allowanceNext));
    }

    // ---- Reports ----

    /// <summary>A report as the client reads it; the list leaves the audit itself out.</summary>
    public object Out(Report r, string baseUrl, bool full = true) => new
    {
        id = r.Id, url = r.Url, lang = r.Lang, channel = r.Channel, status = r.Status, ai_status = r.AiStatus,
        score = r.Data?.Score, created_at = r.CreatedAt, finished_at = r.FinishedAt,
        queue_position = r.QueuePosition, error = r.Error,
        share_url = r.ShareToken is null ? null : $"{baseUrl}/r/{r.ShareToken}",
        report = full ? r.Data : null,
    };
}
