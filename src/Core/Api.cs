/*
 * Wraps the app's calls to its backend over HTTP. Most requests go through Send, which builds a
 * JSON request and hands it to SendRaw. SendRaw adds headers, retries once after a token refresh
 * on 401 and turns failures into ApiException through ToError; Send then deserializes the reply
 * with the shared snake_case options. Session tokens, install id, device id and trusted-device
 * token live in SecureStore.State and are saved after each change. Report orders first make sure a
 * device is registered for the current profile, then sign the exact body bytes with DeviceKey.
 * ReportInstall posts a PC inventory on its own path and ignores every failure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Bralalin.Windows.Core;

/// <summary>The BRALALIN REST API.</summary>
public static partial class Api
{
    /// <summary>
    /// Shared by all serialization in this class: PascalCase properties map to snake_case keys
    /// (AccessToken ↔ access_token), reads ignore case and accept numbers sent as strings, and null
    /// properties are left out of request bodies.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Invoked when a 401 survives the refresh attempt, or when the server answers wrong_client or
    /// app_attestation while a refresh token is stored, in both cases right after the session is
    /// cleared.
    /// </summary>
    public static event Action? SessionExpired;

    /// <summary>
    /// One client serves the whole process. The five-minute pooled connection lifetime makes
    /// connections get recreated so DNS changes are picked up. Each request times out after 30
    /// seconds, which SendRaw reports as a network error.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = TimeSpan.FromSeconds(30) };

    public static string AppVersion { get; } =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Signed in means a refresh token is stored; the access token itself may be expired.
    /// </summary>
    public static bool IsSignedIn => SecureStore.State.RefreshToken != null;

    /// <summary>Clears a stored session whose access token was not issued to the app.</summary>
    public static void DropNonAppSession()
    {
        if (SecureStore.State.RefreshToken == null) return;
        // An access token whose payload has "aud":"web", or one that cannot be decoded (audience
        // null), clears the session; only "app" keeps it.
        if (TokenAudience(SecureStore.State.AccessToken) != "app")
            SecureStore.ClearSession();
    }

    /// <summary>
    /// Reads the aud claim without checking the signature. It returns null for anything not split
    /// into exactly three dot-separated parts, for bad base64 or JSON, and for a non-string aud
    /// such as an array.
    /// </summary>
    private static string? TokenAudience(string? jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            // JWT segments use unpadded base64url, so map them to the standard alphabet and pad to
            // a multiple of four: a 22-char segment gets "==", a 24-char one nothing.
            var padded = parts[1].Replace('-', '+').Replace('_', '/');
            padded += new string('=', (4 - padded.Length % 4) % 4);
            using var doc = JsonDocument.Parse(Convert.FromBase64String(padded));
            return doc.RootElement.TryGetProperty("aud", out var a) && a.ValueKind == JsonValueKind.String
                ? a.GetString()
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    private static Uri Url(string path) => new(AppSettings.Current.ApiBaseUrl.TrimEnd('/') + path);

    /// <summary>Hardware fingerprint sent as X-Roi.</summary>
    public static string Fingerprint { get; } = SystemInfo.Fingerprint();

    static Api()
    {
        // Set on the shared client's default headers, so every request, ReportInstall's included,
        // carries e.g. "BRALALIN-Windows/2.4.1".
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("BRALALIN-Windows/" + AppVersion);
    }

    // ---- Installation inventory ----

    private const int NetSetupDomainName = 3;

    /// <summary>
    /// Returns 0 on success and hands back a buffer that must be released with NetApiBufferFree;
    /// status 3 means joined to a domain.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint name, out int status);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// Best-effort: the response status is never checked and every exception is swallowed, so
    /// callers can't tell whether the report arrived.
    /// </summary>
    public static async Task ReportInstall()
    {
        try
        {
            // Created once and persisted, so every later report from this PC carries the same id.
            if (SecureStore.State.InstallId == null)
            {
                SecureStore.State.InstallId = Guid.NewGuid().ToString();
                SecureStore.Save();
            }
            // The installed-app list goes only with the user's consent; null leaves it out.
            var apps = Policies.Accepted("app_scan") ? SystemInfo.InstalledApps() : null;
            // Built directly rather than through Send, so there is no token refresh and no
            // Accept-Language or X-Roi header; the fingerprint travels in the body as roi instead.
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("/installs"))
            {
                Content = JsonBody(new
                {
                    install_id = SecureStore.State.InstallId,
                    platform = "windows",
                    app_version = AppVersion,
                    os_version = "Windows " + Environment.OSVersion.Version?.ToString(),
                    machine_name = Environment.MachineName,
                    domain = PcDomain(),
                    dns_servers = DnsServers(),
                    system = SystemInfo.Collect(),
                    installed_apps = apps,
                    roi = Fingerprint,
                }),
            };
            // Attached only when an access token is stored; otherwise the report goes out without
            // one.
            if (SecureStore.State.AccessToken is { } token)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Falls back to the machine name, so the domain field is never null.
    /// </summary>
    private static string PcDomain() => JoinedDomain() ?? Environment.MachineName;

    /// <summary>
    /// Order: for a domain-joined PC, try the host's DNS domain, then the joined name from the API.
    /// When the PC is not joined, the call fails or both names are blank, fall through to
    /// EntraDomain.
    /// </summary>
    private static string? JoinedDomain()
    {
        try
        {
            if (NetGetJoinInformation(null, out var name, out var status) == 0)
            {
                try
                {
                    if (status == NetSetupDomainName)
                    {
                        // The DNS suffix (e.g. corp.example.org) is preferred over the joined name
                        // the API returns.
                        var dnsDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                        if (!string.IsNullOrWhiteSpace(dnsDomain)) return dnsDomain;
                        var joined = Marshal.PtrToStringUni(name);
                        if (!string.IsNullOrWhiteSpace(joined)) return joined;
                    }
                }
                finally { NetApiBufferFree(name); }
            }
        }
        catch (Exception) { }
        return EntraDomain();
    }

    private static string? EntraDomain()
    {
        try
        {
            using var joinInfo = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");
            if (joinInfo == null) return null;
            foreach (var subName in joinInfo.GetSubKeyNames())
            {
                using var sub = joinInfo.OpenSubKey(subName);
                var email = sub?.GetValue("UserEmail") as string;
                var at = email?.LastIndexOf('@') ?? -1;
                // at < Length - 1 rejects "user@", where nothing follows the '@'.
                if (at >= 0 && at < email!.Length - 1) return email[(at + 1)..];
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Uses interfaces that are up and not loopback, lists those with a gateway first so their
    /// resolvers lead, drops IPv6 site-local addresses, removes duplicates and keeps at most eight.
    /// Other exceptions reach ReportInstall's catch.
    /// </summary>
    private static string[] DnsServers()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .OrderByDescending(p => p.GatewayAddresses.Count > 0)
                .SelectMany(p => p.DnsAddresses)
                .Where(a => !a.IsIPv6SiteLocal)
                .Select(a => a.ToString())
                .Distinct()
                .Take(8)
                .ToArray();
        }
        catch (NetworkInformationException) { return Array.Empty<string>(); }
    }

    // ---- Auth ----

    private static async Task SignInCall(string path, object body)
    {
        // auth is false because no session exists yet. An ApiException from Send propagates before
        // anything is stored.
        Store(await Send<Tokens>(HttpMethod.Post, path, body, auth: false));
    }

    /// <summary>
    /// A trusted-device token from an earlier sign-in is sent back; when null, the options omit it
    /// from the body.
    /// </summary>
    public static Task SignIn(string email, string password) =>
        SignInCall("/auth/password",
            new { email, password, client = "windows", device_token = SecureStore.State.TrustedDeviceToken });

    /// <summary>
    /// A blank name becomes null and is omitted; otherwise it is trimmed.
    /// </summary>
    public static Task SignUp(string email, string password, string? name) =>
        SignInCall("/auth/signup",
            new { email, password, name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
                  lang = AppSettings.Current.Lang, client = "windows" });

    /// <summary>Seeded accounts for local dev; empty in production.</summary>
    public static async Task<List<DevUser>> DevUsers()
    {
        try
        {
            // Any ApiException, including an error status from this endpoint, yields an empty
            // list.
            var r = await Send<DevUsers>(HttpMethod.Get, "/auth/dev/users", auth: false);
            return r.Users;
        }
        catch (ApiException) { return new(); }
    }

    public static Task DevLogin(string email) =>
        SignInCall("/auth/dev/login",
            new { email, client = "windows", device_token = SecureStore.State.TrustedDeviceToken });

    public static async Task SignOut()
    {
        var refresh = SecureStore.State.RefreshToken;
        // Cleared before the server call, so the app is signed out even when logout fails or the
        // network is down; the server call is best-effort.
        SecureStore.ClearSession();
        if (refresh == null) return;
        try { await Send<Unit>(HttpMethod.Post, "/auth/logout", new { token = refresh }, auth: false); }
        catch (ApiException) { }
    }

    // ---- Profile & usage ----

    public static Task<Profile> Profile() => Send<Profile>(HttpMethod.Get, "/me/profile");
    /// <summary>
    /// Serialized with the shared options, so null properties are omitted and only the given fields
    /// go into the PATCH.
    /// </summary>
    public static Task<Profile> SaveProfile(object changes) => Send<Profile>(HttpMethod.Patch, "/me/profile", changes);
    public static Task<Quota> Quota() => Send<Quota>(HttpMethod.Get, "/me/quota");
    public static Task<Usage> Usage(int days = 30) => Send<Usage>(HttpMethod.Get, $"/me/usage?days={days}");
    public static Task<List<LoginEvent>> Logins() => Send<List<LoginEvent>>(HttpMethod.Get, "/me/logins");

    public static Task<List<Note>> Notifications() =>
        Send<List<Note>>(HttpMethod.Get, "/me/notifications");

    /// <summary>
    /// A null list is sent as the literal body null, otherwise as an array such as [3,7]. JsonBody
    /// passes strings through unchanged, so this text is not quoted again.
    /// </summary>
    public static Task MarkRead(IEnumerable<int>? ids) =>
        Send<Unit>(HttpMethod.Post, "/me/notifications/read",
            body: ids == null ? "null" : JsonSerializer.Serialize(ids));

    // ---- Reports ----

    public static Task<List<ReportSummary>> Reports(int limit = 50) =>
        Send<List<ReportSummary>>(HttpMethod.Get, $"/reports?limit={limit}");

    public static Task<ReportOut> Report(string id) => Send<ReportOut>(HttpMethod.Get, "/reports/" + id);

    public static Task<ReportOut> Share(string id) => Send<ReportOut>(HttpMethod.Post, "/reports/" + id + "/share");

    public static async Task<ReportOut> Order(string url, string lang)
    {
        // The profile call supplies the user id, so a device registered under another account is
        // replaced before signing.
        await EnsureDevice((await Profile()).Id);
        // Serialized once, so the hash in the signature matches the bytes sent, also on a resend.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { url, lang }, Json);
        // SendRaw may call this builder a second time after a refresh, because a request message
        // can't be sent twice; each call signs again with a new timestamp.
        using var resp = await SendRaw(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Url("/reports")) { Content = new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } } };
            // The signed path must match the one passed to Url.
            var (ts, sig) = DeviceKey.Sign("POST", "/reports", body);
            req.Headers.Add("X-Client", "windows");
            // Set by EnsureDevice above; the ! relies on that order.
            req.Headers.Add("X-Device-Id", SecureStore.State.DeviceId!);
            req.Headers.Add("X-Timestamp", ts);
            req.Headers.Add("X-Signature", sig);
            return req;
        }, auth: true, default);
        var r = JsonSerializer.Deserialize<ReportOut>(await resp.Content.ReadAsStringAsync(), Json)!;
        // Any other channel means the stored device id is not this PC's; drop it so the
        // next order registers the device again.
        if (r.Channel != "windows")
        {
            // With DeviceId null, the next EnsureDevice registers again.
            SecureStore.State.DeviceId = null;
            SecureStore.Save();
        }
        return r;
    }

    private static async Task EnsureDevice(string userId)
    {
        var state = SecureStore.State;
        // Registers only when no device is stored or it belongs to another user, e.g. after an
        // account switch. Reading the public key creates the private key on first use.
        if (state.DeviceId != null && state.DeviceUserId == userId) return;
        var reg = await Send<DeviceRegistered>(HttpMethod.Post, "/devices",
            new { platform = "windows", public_key = DeviceKey.PublicKeyBase64, app_version = AppVersion });
        state.DeviceId = reg.DeviceId;
        state.DeviceUserId = userId;
        SecureStore.Save();
    }

    // ---- Http plumbing ----

    private static async Task<HttpResponseMessage> SendRaw(Func<HttpRequestMessage> build, bool auth, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            // At most one retry: a 401 calls TryRefresh, and the request is rebuilt and resent
            // only when new tokens were stored. Network failures and the client timeout become
            // ApiException with status 0, while a cancellation the caller requested through ct
            // passes through unchanged.
            resp = await Http.SendAsync(Authorize(build(), auth), ct);
            if (auth && resp.StatusCode == HttpStatusCode.Unauthorized && await TryRefresh(ct))
            {
                resp.Dispose();
                resp = await Http.SendAsync(Authorize(build(), auth), ct);
            }
        }
        catch (HttpRequestException ex) { throw new ApiException(0, Loc.T("err.network"), null, null, ex); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new ApiException(0, Loc.T("err.network"), null, null); }

        // A 401 still here (no refresh token, refresh refused, or retry rejected) ends the
        // session; the error is thrown just below. Requests with auth false never clear it.
        if (auth && resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            SecureStore.ClearSession();
            SessionExpired?.Invoke();
        }
        // Disposed before throwing; on success the caller owns the response and must dispose it.
        if (!resp.IsSuccessStatusCode) { using (resp) throw await ToError(resp); }
        return resp;
    }

    /// <summary>
    /// Runs on each fresh message, so a resend picks up the refreshed token; Accept-Language and
    /// X-Roi go on every request.
    /// </summary>
    private static HttpRequestMessage Authorize(HttpRequestMessage req, bool auth)
    {
        if (auth && SecureStore.State.AccessToken is { } token)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.AcceptLanguage.ParseAdd(AppSettings.Current.Lang);
        req.Headers.TryAddWithoutValidation("X-Roi", Fingerprint);
        return req;
    }

    private static async Task<T> Send<T>(HttpMethod method, string path, object? body = null, bool auth = true,
        CancellationToken ct = default)
    {
        using var resp = await SendRaw(() => new HttpRequestMessage(method, Url(path))
        { Content = body == null ? null : JsonBody(body) }, auth, ct);
        // For Unit or a 204 reply, default is returned without reading the body.
        if (typeof(T) == typeof(Unit) || resp.StatusCode == HttpStatusCode.NoContent) return default!;
        return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(ct), Json)!;
    }

    private static StringContent JsonBody(object body) =>
        new(body is string s ? s : JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

    /// <summary>
    /// Reads detail in three shapes: a string; an object with code, message and next_allowed_at; or
    /// a validation array whose first item's msg is used. A non-JSON body keeps the generic
    /// message, and known codes then replace it with localized text.
    /// </summary>
    private static async Task<ApiException> ToError(HttpResponseMessage resp)
    {
        var status = (int)resp.StatusCode;
        var message = Loc.T("err.generic");
        string? code = null;
        DateTimeOffset? next = null;
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                switch (detail.ValueKind)
                {
                    case JsonValueKind.String:
                        message = detail.GetString()!;
                        break;
                    case JsonValueKind.Object:
                        if (detail.TryGetProperty("code", out var c)) code = c.GetString();
                        if (detail.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
                        if (detail.TryGetProperty("next_allowed_at", out var n) && n.ValueKind == JsonValueKind.String)
                            next = n.GetDateTimeOffset();
                        break;
                    case JsonValueKind.Array:
                        if (detail.GetArrayLength() > 0 && detail[0].TryGetProperty("msg", out var msg))
                            message = msg.GetString() ?? message;
                        break;
                }
            }
        }
        catch (JsonException) { }
        // A 429 without a code gets the rate message; code "quota" gets its own message.
        if (status == 429 && code == null) message = Loc.T("err.rate");
        if (code == "quota") message = Loc.T("err.quota");
        if (code == "disposable_email") message = Loc.T("err.disposable_email");
        if (code is "bad_password" or "weak_password" or "account_exists")
            message = Loc.T("err." + code);
        // Clearing and raising the event happen only when a refresh token is still stored, so a
        // repeated error doesn't fire again.
        if (code is "wrong_client" or "app_attestation")
        {
            message = Loc.T("err.app_session");
            // A session not accepted for the app means the local copy is stale.
            if (SecureStore.State.RefreshToken != null) { SecureStore.ClearSession(); SessionExpired?.Invoke(); }
        }
        return new ApiException(status, message, code, next, null);
    }

    // ---- Token refresh (single-flight) ----

    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    /// <summary>
    /// Callers hitting 401 together queue on the gate. Only the first refreshes; later ones see a
    /// changed token and reuse its result. Returns false when no token is stored or the server
    /// refuses, leaving SendRaw to clear the session.
    /// </summary>
    private static async Task<bool> TryRefresh(CancellationToken ct)
    {
        var before = SecureStore.State.RefreshToken;
        if (before == null) return false;
        await RefreshGate.WaitAsync(ct);
        try
        {
            // Another caller changed the token meanwhile: true if it stored new tokens, false if
            // the session was cleared.
            if (SecureStore.State.RefreshToken != before) return SecureStore.State.RefreshToken != null;
            using var resp = await Http.PostAsync(Url("/auth/refresh"),
                JsonBody(new { token = before }), ct);
            if (!resp.IsSuccessStatusCode) return false;
            var t = JsonSerializer.Deserialize<Tokens>(await resp.Content.ReadAsStringAsync(ct), Json)!;
            Store(t);
            return true;
        }
        // A network failure is no verdict on the session: it surfaces as a network error and the
        // tokens stay.
        catch (HttpRequestException ex) { throw new ApiException(0, Loc.T("err.network"), null, null, ex); }
        finally { RefreshGate.Release(); }
    }

    private static void Store(Tokens t)
    {
        // Both tokens are replaced together and saved. A stored trusted-device token is kept when
        // the reply has none.
        SecureStore.State.AccessToken = t.AccessToken;
        SecureStore.State.RefreshToken = t.RefreshToken;
        if (t.DeviceToken != null) SecureStore.State.TrustedDeviceToken = t.DeviceToken;
        SecureStore.Save();
    }
}
