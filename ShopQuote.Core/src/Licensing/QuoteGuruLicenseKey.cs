/*
 * Holds a base64 public key and its bytes, decoded once when the type initializes.
 */
namespace ShopQuote.Core.Licensing;

public static class QuoteGuruLicenseKey
{
    public const string PublicKeyBase64 = "oSh3z/ke/KgtwRBcrNbaotaUtZ1hYHi6Bscm7ZAa6mQ=";
    public static byte[] PublicKey { get; } = Convert.FromBase64String(PublicKeyBase64);
}
