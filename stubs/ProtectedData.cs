// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), compiled into the test
// build off Windows only, where the real package throws PlatformNotSupportedException. It does the
// real work: AES-GCM under a key derived from the current user and the entropy, so other entropy
// or altered bytes make Unprotect throw CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256,
            Text.Encoding.UTF8.GetBytes(scope == DataProtectionScope.CurrentUser ? Environment.UserName : Environment.MachineName),
            32, entropy ?? [], Text.Encoding.UTF8.GetBytes(scope.ToString()));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        // Laid out as nonce, tag, ciphertext.
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is too short.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }
}
