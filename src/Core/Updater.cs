/*
 * Checks the API for a newer Windows build, downloads it to the temp folder, and launches it
 * before exiting the app. Callers pass the UpdateInfo from CheckAsync to DownloadVerifiedAsync,
 * then hand the returned path to InstallAndExit. A download is kept only if its SHA-256 matches
 * the advertised hash and an Ed25519 signature over that digest verifies against the embedded
 * public key; otherwise the file is deleted and an exception thrown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Bralalin.Windows.Core;

public static class Updater
{
    private const string PublicKeyBase64 = "x9gaTRbfCvQalVpGPONI2yItUPYtrXyrxl49ytS3Cs4=";
    /// <summary>
    /// The trailing slash is trimmed so that appending paths that begin with '/' gives a single
    /// slash.
    /// </summary>
    private static string Base => AppSettings.Current.ApiBaseUrl.TrimEnd('/');

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>
    /// Returns null on a non-success status or an empty or literal null body; network errors and
    /// malformed JSON still throw.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var url = Base + "/updates/latest?platform=windows&current=" + Uri.EscapeDataString(Api.AppVersion);
        using var resp = await Http.GetAsync(url);
        if (!resp.IsSuccessStatusCode) return null;
        var json = (await resp.Content.ReadAsStringAsync()).Trim();
        if (json.Length == 0 || json == "null") return null;
        return JsonSerializer.Deserialize<UpdateInfo>(json, Api.Json);
    }

    public static async Task<string> DownloadVerifiedAsync(UpdateInfo info, IProgress<double>? progress = null)
    {
        // Absolute URLs are used as given; anything else is treated as a path under the API base.
        var url = info.DownloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? info.DownloadUrl : Base + info.DownloadUrl;
        var path = Path.Combine(Path.GetTempPath(), $"BRALALIN-update-{info.Version}-{info.Id}.msi");

        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // Falls back to the advertised size when no Content-Length is sent; with neither,
            // progress is never reported. Example: 40,960 of 81,920 bytes reports 0.5.
            var total = resp.Content.Headers.ContentLength ?? info.Size;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(path);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        // Closed once hashed, so a rejected file can be deleted.
        byte[] digest;
        await using (var chk = File.OpenRead(path)) digest = await SHA256.HashDataAsync(chk);
        // ToHexString yields uppercase, so the comparison ignores case.
        if (!string.Equals(Convert.ToHexString(digest), info.Sha256, StringComparison.OrdinalIgnoreCase))
        { TryDelete(path); throw new InvalidOperationException("hash"); }

        // The signature covers the raw 32-byte digest rather than the file, so it is checked only
        // after the hash matches.
        if (!VerifySignature(digest, info.Signature)) { TryDelete(path); throw new InvalidOperationException("signature"); }

        return path;
    }

    /// <summary>
    /// Any failure, such as bad Base64 or a wrong signature length, gives false instead of
    /// throwing.
    /// </summary>
    private static bool VerifySignature(byte[] digest, string signatureBase64)
    {
        try
        {
            var key = new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKeyBase64), 0);
            var v = new Ed25519Signer();
            v.Init(false, key);
            v.BlockUpdate(digest, 0, digest.Length);
            return v.VerifySignature(Convert.FromBase64String(signatureBase64));
        }
        catch { return false; }
    }

    public static void InstallAndExit(string path)
    {
        var psi = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? new System.Diagnostics.ProcessStartInfo("msiexec.exe", $"/i \"{path}\"") { UseShellExecute = true }
            : new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true };
        System.Diagnostics.Process.Start(psi);
        // The app exits without waiting for the installer process.
        Application.Current.Exit();
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}
