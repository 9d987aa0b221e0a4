/*
 * Checks a signed activation file and returns its payload only if every check passes. TryVerify
 * parses a JSON object holding a "payload" object and a base64 "signature" string. It rebuilds the
 * payload's canonical string with Canonical and verifies the signature over those UTF-8 bytes with
 * Ed25519. Only then does it compare the signed fingerprint with the caller's and the signed
 * product with Product. Each failure returns false with a user-facing message in error.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// Every property defaults to "", so a field missing from the file's payload deserializes as an
/// empty string rather than null.
/// </summary>
public sealed class ActivationPayload
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("issuedAt")] public string IssuedAt { get; set; } = "";
    [JsonPropertyName("product")] public string Product { get; set; } = "";
}

public static class ActivationFile
{
    public const string Product = "quote-guru";

    /// <summary>
    /// The exact string the activation file's signature covers: the five payload fields,
    /// in this order, serialized with JsonSerializer's default options.
    /// </summary>
    public static string Canonical(ActivationPayload payload)
    {
        // The record's lowercase positional names make the keys come out as "key", "fingerprint",
        // "email", "issuedAt", "product", in that order. Renaming, reordering or changing
        // serializer options changes the bytes and makes every previously issued signature fail.
        return JsonSerializer.Serialize(new CanonicalPayload(
            payload.Key,
            payload.Fingerprint,
            payload.Email,
            payload.IssuedAt,
            payload.Product));
    }

    public static bool TryVerify(string? fileJson, byte[] publicKey, string fingerprint, out ActivationPayload? payload, out string? error)
    {
        payload = null;
        error = null;

        // A null, empty or whitespace-only input is treated as no file at all.
        if (string.IsNullOrWhiteSpace(fileJson))
        {
            error = "This PC does not have an activation file.";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(fileJson);
            var root = document.RootElement;

            if (!root.TryGetProperty("payload", out var payloadElement) ||
                !root.TryGetProperty("signature", out var signatureElement))
            {
                error = "That activation file is not complete.";
                return false;
            }

            // Deserialize returns null only when the payload element is JSON null; unknown
            // properties are dropped.
            var parsedPayload = payloadElement.Deserialize<ActivationPayload>();
            var signatureBase64 = signatureElement.GetString();
            if (parsedPayload == null || string.IsNullOrWhiteSpace(signatureBase64))
            {
                error = "That activation file is not complete.";
                return false;
            }

            // The signature is checked against the re-serialized payload, not the file's raw text.
            // Whitespace or extra fields in the file therefore don't matter, but each signed field
            // value must round-trip exactly.
            var canonicalBytes = Encoding.UTF8.GetBytes(Canonical(parsedPayload));
            var signature = Convert.FromBase64String(signatureBase64);

            var verifier = new Ed25519Signer();
            verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(canonicalBytes, 0, canonicalBytes.Length);

            // The signature check runs before the fingerprint and product checks, so those two
            // messages are only reported for files that verify under the given key.
            if (!verifier.VerifySignature(signature))
            {
                error = "This activation file is not from Quote Guru.";
                return false;
            }

            if (!string.Equals(parsedPayload.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                error = "This activation file is for a different computer.";
                return false;
            }

            if (!string.Equals(parsedPayload.Product, Product, StringComparison.Ordinal))
            {
                error = "This activation file is not for Quote Guru.";
                return false;
            }

            payload = parsedPayload;
            return true;
        }
        catch (Exception)
        {
            error = "That activation file could not be read.";
            return false;
        }
    }

    private sealed record CanonicalPayload(string key, string fingerprint, string email, string issuedAt, string product);
}
