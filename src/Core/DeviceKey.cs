/*
 * Provides the Ed25519 key behind the X-Signature header of report orders. The private key is
 * generated on first use, stored as base64 in SecureStore and decoded again on each call. Sign
 * hashes the body and signs one newline-joined string.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Bralalin.Windows.Core;

/// <summary>Per-PC Ed25519 signing key (BouncyCastle), created lazily and kept in the secure store.</summary>
public static class DeviceKey
{
    private static Ed25519PrivateKeyParameters Private()
    {
        var s = SecureStore.State;
        if (s.DevicePrivateKey == null)
        {
            var key = new Ed25519PrivateKeyParameters(new SecureRandom());
            s.DevicePrivateKey = Convert.ToBase64String(key.GetEncoded());
            SecureStore.Save();
            return key;
        }
        // Decodes the stored raw key bytes from offset 0.
        return new Ed25519PrivateKeyParameters(Convert.FromBase64String(s.DevicePrivateKey), 0);
    }

    public static string PublicKeyBase64 =>
        Convert.ToBase64String(Private().GeneratePublicKey().GetEncoded());

    public static (string timestamp, string signature) Sign(string method, string path, byte[] body)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // E.g. "<unix seconds>\nPOST\n/reports\n<64 lowercase hex chars>"; any change in order,
        // separators or hex case yields a different signature.
        var message = Encoding.UTF8.GetBytes($"{timestamp}\n{method}\n{path}\n{bodyHash}");
        var signer = new Ed25519Signer();
        signer.Init(true, Private());
        signer.BlockUpdate(message, 0, message.Length);
        return (timestamp, Convert.ToBase64String(signer.GenerateSignature()));
    }
}
