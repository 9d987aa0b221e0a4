using System.Security.Cryptography;
using System.Text;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// Encrypts the license key under a key derived from the machine fingerprint, so the blob
/// does not decrypt on another machine. SHA-256 over (tag || fingerprint) keeps the
/// derivation reproducible across versions.
/// </summary>
internal static class KeyProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string Protect(string licenseKey, string fingerprintHash)
    {
        var key = Derive(fingerprintHash);
        // A fresh nonce on every call, since AES-GCM must not reuse a nonce under the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(licenseKey);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);

        // Layout is nonce (12) | tag (16) | ciphertext; a 22-character key packs to 50 bytes.
        // Unprotect slices in this same order.
        var packed = new byte[NonceSize + TagSize + cipher.Length];
        nonce.CopyTo(packed, 0);
        tag.CopyTo(packed, NonceSize);
        cipher.CopyTo(packed, NonceSize + TagSize);
        return Convert.ToBase64String(packed);
    }

    /// <summary>Null when the blob is not decryptable (wrong machine, corrupt, tampered).</summary>
    public static string? Unprotect(string packed, string fingerprintHash)
    {
        if (string.IsNullOrWhiteSpace(packed))
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(packed);
            // Fewer than 29 bytes means an empty ciphertext, which only an empty key produces;
            // such blobs read as null.
            if (bytes.Length < NonceSize + TagSize + 1)
            {
                return null;
            }

            var nonce = bytes.AsSpan(0, NonceSize);
            var tag = bytes.AsSpan(NonceSize, TagSize);
            var cipher = bytes.AsSpan(NonceSize + TagSize);
            var plain = new byte[cipher.Length];

            using var aes = new AesGcm(Derive(fingerprintHash), TagSize);
            // A different fingerprint derives a different key, so the tag check throws
            // CryptographicException and the caller gets null.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The prefix is part of the derived key; changing it makes every stored blob undecryptable.
    /// </summary>
    private static byte[] Derive(string fingerprintHash) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("quote-guru-v1|" + fingerprintHash));
}
