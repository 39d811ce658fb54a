/*
 * Keeps the sensitive state (tokens, the device key and policy consents) in one object that is
 * loaded lazily from a file and written back as a whole. The state is serialized to JSON and
 * encrypted with DPAPI for the current Windows user. Callers change the shared instance returned
 * by State and must call Save for the change to reach the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bralalin.Windows.Core;

// Stato sensibile (token, chiave privata del dispositivo, consensi) fuori dai
// settings in chiaro: protetto con DPAPI per utente.
public sealed class SecureState
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public string DeviceId { get; set; }
    public string DeviceUserId { get; set; }
    public string DevicePrivateKey { get; set; }     // base64
    public string TrustedDeviceToken { get; set; }
    public Dictionary<string, int> AcceptedPolicies { get; set; } = new();
    public string InstallId { get; set; }
}

public static class SecureStore
{
    static readonly object Gate = new();
    static SecureState _state;
    /// <summary>
    /// Passed to both Protect and Unprotect, so changing it makes existing files undecryptable;
    /// Load then returns an empty state and the user has to sign in again.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRALALIN.Windows.v1");
    static string FilePath => Path.Combine(AppSettings.Folder, "state.dat");

    public static SecureState State
    {
        // The first read loads from disk under the lock, so concurrent first reads share one
        // instance.
        get { lock (Gate) return _state ??= Load(); }
    }

    static SecureState Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new SecureState();
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SecureState>(plain) ?? new SecureState();
        }
        catch (Exception)
        {
            // Blob illeggibile (corrotto o cifrato per un altro utente): parti
            // vuoto — la sessione si rifà col login.
            return new SecureState();
        }
    }

    public static void Save()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(AppSettings.Folder);
            // If State was never read, _state is null and an empty state is written over the file.
            var json = JsonSerializer.SerializeToUtf8Bytes(_state ?? new SecureState());
            File.WriteAllBytes(FilePath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        }
    }

    public static void ClearSession()
    {
        // Only the session tokens are cleared; the device identity, the trusted-device token and
        // the accepted policies stay.
        State.AccessToken = null;
        State.RefreshToken = null;
        Save();
    }
}
