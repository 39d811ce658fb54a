// Stand-in for the BRALALIN REST API: the routes that the Windows app calls, on ASP.NET Core's
// minimal API, in snake_case JSON, with errors as {"detail": {"code", "message", "next_allowed_at"}}
// or {"detail": "text"}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ApiServer;

public sealed record SignUpIn(string Email, string Password, string? Name, string? Lang);
public sealed record PasswordIn(string Email, string? Password);
public sealed record EmailIn(string Email);
public sealed record TokenIn(string Token);
public sealed record DeviceIn(string Platform, string PublicKey, string? AppVersion);
public sealed record OrderIn(string Url, string Lang);

public static class Server
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton(new State(builder.Configuration["latest-version"] ?? "1.0.1"));
        var app = builder.Build();
        var s = app.Services.GetRequiredService<State>();
        MapAuth(app, s);
        var me = app.MapGroup("").AddEndpointFilter(async (c, next) =>
        {
            User? user;
            lock (s) user = s.FromBearer(c.HttpContext.Request.Headers.Authorization.ToString());
            if (user is null) return Detail(401, "Not authenticated");
            c.HttpContext.Items[nameof(User)] = user;
            return await next(c);
        });
        MapAccount(me, s);
        MapReports(me, app, s);
        MapUpdates(app, s);
        return app;
    }

    private static IResult Error(int status, string code, string message, DateTimeOffset? next = null) =>
        Results.Json(new { detail = new { code, message, next_allowed_at = next } }, statusCode: status);

    private static IResult Detail(int status, string text) => Results.Json(new { detail = text }, statusCode: status);

    private static User Me(HttpContext h) => (User)h.Items[nameof(User)]!;

    private static string Base(HttpContext h) => $"{h.Request.Scheme}://{h.Request.Host}";

    private static void MapAuth(WebApplication app, State s)
    {
        app.MapPost("/auth/signup", (SignUpIn b, HttpContext h) =>
        {
            lock (s)
            {
                if (s.FindUser(b.Email) is not null) return Error(409, "account_exists", "An account with this email already exists.");
                if (b.Password.Length < 10) return Error(422, "weak_password", "The password must be at least 10 characters long.");
                var salt = RandomNumberGenerator.GetBytes(16);
                var u = new User { Email = b.Email.Trim(), Name = b.Name ?? "", Lang = b.Lang ?? "en", Salt = salt, PasswordHash = State.Hash(b.Password, salt) };
                s.Users.Add(u);
                s.Notify(u.Id, "Welcome", "Your account is ready. Order your first SEO report from the overview.");
                return Results.Ok(s.SignIn(u, "password", h));
            }
        });
        app.MapPost("/auth/password", (PasswordIn b, HttpContext h) =>
        {
            lock (s)
                return s.FindUser(b.Email) is { } u && State.PasswordMatches(u, b.Password)
                    ? Results.Ok(s.SignIn(u, "password", h))
                    : Error(401, "bad_password", "Wrong email or password.");
        });
        app.MapGet("/auth/dev/users", () =>
        {
            lock (s) return Results.Ok(new { users = s.Users.Where(u => u.Seeded).Select(u => new { email = u.Email, name = u.Name, is_admin = u.IsAdmin }).ToList() });
        });
        app.MapPost("/auth/dev/login", (EmailIn b, HttpContext h) =>
        {
            lock (s) return s.FindUser(b.Email) is { Seeded: true } u ? Results.Ok(s.SignIn(u, "dev", h)) : Detail(404, "Unknown test account");
        });
        app.MapPost("/auth/refresh", (TokenIn b) =>
        {
            // Each refresh token works once: the reply carries its successor.
            lock (s) return s.Sessions.Remove(b.Token, out var session) ? Results.Ok(s.Tokens(session)) : Detail(401, "Invalid refresh token");
        });
        app.MapPost("/auth/logout", (TokenIn b, HttpContext h) =>
        {
            lock (s)
                if (s.Sessions.Remove(b.Token, out var session)) s.Record(session.UserId, "logout", session.Method, h);
            return Results.NoContent();
        });
    }

    private static void MapAccount(RouteGroupBuilder me, State s)
    {
        me.MapGet("/me/profile", (HttpContext h) => { lock (s) return Results.Ok(s.Profile(Me(h))); });
        me.MapPatch("/me/profile", (JsonObject b, HttpContext h) =>
        {
            lock (s)
            {
                var u = Me(h);
                foreach (var (key, node) in b)
                {
                    var value = node?.GetValue<string>();
                    switch (key)
                    {
                        case "name": u.Name = value ?? ""; break;
                        case "phone": u.Phone = value; break;
                        case "company": u.Company = value; break;
                        case "position": u.Position = value; break;
                        case "org_email": u.OrgEmail = value; break;
                        case "lang": u.Lang = value ?? u.Lang; break;
                    }
                }
                return Results.Ok(s.Profile(u));
            }
        });
        me.MapGet("/me/quota", (HttpContext h) =>
        {
            lock (s)
            {
                var (allowance, web, app) = s.Quota(Me(h));
                return Results.Ok(new { allowance, web, app });
            }
        });
        me.MapGet("/me/usage", (int? days, HttpContext h) =>
        {
            lock (s)
            {
                var u = Me(h);
                var (allowance, web, app) = s.Quota(u);
                var n = Math.Clamp(days ?? 30, 1, 366);
                var first = DateTime.UtcNow.Date.AddDays(1 - n);
                var orders = s.Reports.Where(r => r.UserId == u.Id && r.CreatedAt.UtcDateTime >= first).ToList();
                (int Web, int App, int Failed) Tally(IEnumerable<Report> rs) =>
                    (rs.Count(r => r.Status != "failed" && r.Channel == "web"), rs.Count(r => r.Status != "failed" && r.Channel != "web"),
                     rs.Count(r => r.Status == "failed"));
                var daily = Enumerable.Range(0, n).Select(i => first.AddDays(i)).Select(d =>
                {
                    var (w, a, f) = Tally(orders.Where(r => r.CreatedAt.UtcDateTime.Date == d));
                    return new { date = d.ToString("yyyy-MM-dd"), web = w, app = a, failed = f };
                }).ToList();
                var total = Tally(orders);
                return Results.Ok(new
                {
                    unlimited = u.IsAdmin, allowance, web, app, days = n, daily,
                    totals = new { orders = orders.Count, web = total.Web, app = total.App, failed = total.Failed, cached = orders.Count(r => r.Cached) },
                });
            }
        });
        me.MapGet("/me/logins", (HttpContext h) =>
        {
            lock (s) return Results.Ok(s.Logins.Where(l => l.UserId == Me(h).Id).Reverse().ToList());
        });
        me.MapGet("/me/notifications", (HttpContext h) =>
        {
            lock (s) return Results.Ok(s.Notes.Where(n => n.UserId == Me(h).Id).OrderByDescending(n => n.Id).ToList());
        });
        me.MapPost("/me/notifications/read", async (HttpContext h) =>
        {
            // null marks all of them read, an array only those ids.
            var ids = (await JsonNode.ParseAsync(h.Request.Body))?.AsArray().Select(n => n!.GetValue<int>()).ToHashSet();
            lock (s)
                foreach (var n in s.Notes.Where(n => n.UserId == Me(h).Id && (ids is null || ids.Contains(n.Id)))) n.Read = true;
            return Results.NoContent();
        });
        me.MapPost("/devices", (DeviceIn b, HttpContext h) =>
        {
            lock (s)
            {
                var device = new Device(Guid.NewGuid().ToString(), Me(h).Id, Convert.FromBase64String(b.PublicKey));
                s.Devices.Add(device);
                return Results.Ok(new { device_id = device.Id });
            }
        });
    }

    private static void MapReports(RouteGroupBuilder me, WebApplication app, State s)
    {
        me.MapPost("/reports", async (HttpContext h) =>
        {
            using var raw = new MemoryStream();
            await h.Request.Body.CopyToAsync(raw);
            var body = raw.ToArray();
            var order = JsonSerializer.Deserialize<OrderIn>(body, JsonSerializerOptions.Web)!;
            var head = h.Request.Headers;
            var u = Me(h);
            lock (s)
            {
                // A device of this user must have signed the order; an unknown device makes it a
                // website order.
                var device = s.Devices.FirstOrDefault(d => d.Id == head["X-Device-Id"].ToString() && d.UserId == u.Id);
                if (device is not null && !Signed(device, head, body))
                    return Error(403, "app_attestation", "The app's signature was not accepted.");
                var channel = device is null || string.IsNullOrEmpty(head["X-Client"]) ? "web" : head["X-Client"].ToString();
                var url = order.Url.Trim();
                if (!url.Contains("://")) url = "https://" + url;
                if (!Uri.TryCreate(url, UriKind.Absolute, out _)) return Detail(422, "Invalid address");

                var now = DateTimeOffset.UtcNow;
                var recent = s.Reports.LastOrDefault(r => r.UserId == u.Id && r.Url == url && r.Lang == order.Lang
                    && r.Status == "done" && r.AiStatus == "done" && r.FinishedAt > now.AddHours(-1));
                if (recent is not null)
                {
                    var copy = new Report { UserId = u.Id, Url = url, Lang = order.Lang, Channel = channel, Cached = true,
                        Status = "done", AiStatus = "done", Data = recent.Data, FinishedAt = now };
                    s.Reports.Add(copy);
                    return Results.Ok(s.Out(copy, Base(h)));
                }

                var quota = s.Quota(u);
                var share = channel == "web" ? quota.Web : quota.App;
                if (!share.Available) return Error(429, "quota", "You've used all of today's free reports.", share.NextAllowedAt);
                var report = new Report { UserId = u.Id, Url = url, Lang = order.Lang, Channel = channel,
                    QueuePosition = s.Reports.Count(r => r.Status == "queued") + 1 };
                s.Reports.Add(report);
                _ = Task.Run(() => Process(s, report));
                return Results.Ok(s.Out(report, Base(h)));
            }
        });
        me.MapGet("/reports", (int? limit, HttpContext h) =>
        {
            lock (s) return Results.Ok(s.Reports.Where(r => r.UserId == Me(h).Id).Reverse().Take(limit ?? 50).Select(r => s.Out(r, Base(h), full: false)).ToList());
        });
        me.MapGet("/reports/{id}", (string id, HttpContext h) =>
        {
            lock (s) return Find(s, id, h) is { } r ? Results.Ok(s.Out(r, Base(h))) : Detail(404, "Report not found");
        });
        me.MapPost("/reports/{id}/share", (string id, HttpContext h) =>
        {
            lock (s)
            {
                if (Find(s, id, h) is not { } r) return Detail(404, "Report not found");
                r.ShareToken ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                return Results.Ok(s.Out(r, Base(h)));
            }
        });
        app.MapGet("/r/{token}", (string token) =>
        {
            lock (s)
                return s.Reports.FirstOrDefault(r => r.ShareToken == token) is { } r
                    ? Results.Content(Audit.Page(r), "text/html; charset=utf-8")
                    : Detail(404, "Report not found");
        });
    }

    private static Report? Find(State s, string id, HttpContext h) => s.Reports.FirstOrDefault(r => r.Id == id && r.UserId == Me(h).Id);

    /// <summary>Checks the Ed25519 signature of "{ts}\nPOST\n/reports\n{hex SHA-256 of the body}", made within 5 minutes.</summary>
    private static bool Signed(Device device, IHeaderDictionary head, byte[] body)
    {
        var ts = head["X-Timestamp"].ToString();
        if (!long.TryParse(ts, out var seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300) return false;
        var message = Encoding.UTF8.GetBytes($"{ts}\nPOST\n/reports\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}");
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(device.PublicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(Convert.FromBase64String(head["X-Signature"].ToString()));
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
    }

    /// <summary>Runs a report in the background: queued, running, then done (and its AI section a moment later) or failed.</summary>
    private static async Task Process(State s, Report r)
    {
        await Task.Delay(300);
        lock (s) { r.Status = "running"; r.QueuePosition = null; }
        AuditResult? result = null;
        string? error = null;
        try { result = await Audit.Run(r.Url, r.Lang); }
        catch (Exception e) { error = "The address could not be fetched: " + e.Message; }
        lock (s)
        {
            r.FinishedAt = DateTimeOffset.UtcNow;
            if (result is null) { r.Status = "failed"; r.Error = error; r.AiStatus = "unavailable"; return; }
            r.Data = result;
            r.Status = "done";
            s.Notify(r.UserId, "Your SEO report is ready", $"{new Uri(result.FinalUrl).Host} scored {result.Score}/100.");
        }
        await Task.Delay(500);
        lock (s) { r.Data = result with { Ai = Audit.Ai(result) }; r.AiStatus = "done"; }
    }

    private static void MapUpdates(WebApplication app, State s)
    {
        // The latest version when it is newer than the caller's, else null.
        app.MapGet("/updates/latest", (string? current) =>
            Version.TryParse(current, out var have) && Version.Parse(s.LatestVersion) <= have
                ? Results.Content("null", "application/json")
                : Results.Ok(new
                {
                    id = 1, version = s.LatestVersion, notes = "Fixes and improvements.", size = s.UpdatePayload.Length,
                    sha256 = Convert.ToHexString(SHA256.HashData(s.UpdatePayload)).ToLowerInvariant(),
                    signature = s.UpdateSignature, download_url = "/updates/1/download",
                }));
        app.MapGet("/updates/{id}/download", () => Results.Bytes(s.UpdatePayload, "application/octet-stream"));
        app.MapPost("/installs", (JsonObject b) =>
        {
            var id = b["install_id"]?.GetValue<string>() ?? "unknown";
            s.Installs[id] = b;
            Console.WriteLine($"install {id}: {(b["installed_apps"] as JsonArray)?.Count ?? 0} installed apps");
            return Results.NoContent();
        });
    }
}
