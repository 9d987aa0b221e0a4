using System.Security.Cryptography;
using System.Text;

namespace ShopQuote.Core.Licensing;

/// <summary>Stable, hashed device identifier.</summary>
public static class Fingerprint
{
    /// <summary>Lowercase hex SHA-256 of the machine id, namespaced so it cannot be
    /// correlated with the same value hashed elsewhere.</summary>
    public static string Hash(string rawId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("qg-machine|" + rawId.Trim())))
            .ToLowerInvariant();
}
