using System.Security.Cryptography;
using System.Text;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// QG-XXXX-XXXX-XXXX-XXXX. The last character is a modulo-32 check digit over the first 15,
/// so a mistyped key is rejected without the network. Alphabet drops 0/O and 1/I.
/// </summary>
public static class LicenseKeyFormat
{
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>The play-test key.</summary>
    public const string PlayTestKey = "QG-B7TT-S3FQ-YPVN-J23D";

    public static bool IsPlayTestKey(string? input) =>
        TryCanonical(input, out var key) && key == PlayTestKey;

    /// <summary>Generate a random key that satisfies the check digit.</summary>
    public static string Generate(Random? random = null)
    {
        Span<char> payload = stackalloc char[15];
        for (var i = 0; i < payload.Length; i++)
        {
            // Passing a Random makes keys reproducible in tests; otherwise each character comes
            // from the cryptographic generator.
            payload[i] = Alphabet[random?.Next(Alphabet.Length) ?? RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        var check = CheckDigit(payload);
        return Format(new string(payload) + check);
    }

    /// <summary>
    /// Normalize user input and validate the check digit. Returns false for anything that is
    /// not a well-formed, self-consistent key.
    /// </summary>
    public static bool TryCanonical(string? input, out string key)
    {
        key = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Filtering to the alphabet drops dashes and spaces, but also any 0, O, 1 or I; such a key
        // comes out short and fails the length check rather than being corrected.
        var clean = new string(input.Trim().ToUpperInvariant().Where(Alphabet.Contains).ToArray());
        // 18 is "QG" plus 15 payload characters plus one check character.
        if (!clean.StartsWith("QG", StringComparison.Ordinal) || clean.Length != 18)
        {
            return false;
        }

        var sixteen = clean[2..];
        if (CheckDigit(sixteen.AsSpan(0, 15)) != sixteen[15])
        {
            return false;
        }

        key = Format(sixteen);
        return true;
    }

    /// <summary>Namespaced SHA-256 of a canonical key.</summary>
    public static string Hash(string canonicalKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("qg-key|" + canonicalKey)))
            .ToLowerInvariant();

    /// <summary>
    /// A key shorter than four characters is returned whole.
    /// </summary>
    public static string Hint(string canonicalKey) =>
        canonicalKey.Length < 4 ? canonicalKey : canonicalKey[^4..];

    private static char CheckDigit(ReadOnlySpan<char> payload)
    {
        var sum = 0;
        for (var i = 0; i < payload.Length; i++)
        {
            // Weights run 1..15 by position, so swapping two different adjacent characters always
            // changes the check: indices 5 then 2 sum to 5*1+2*2 = 9, swapped they give 2*1+5*2 =
            // 12.
            sum += Alphabet.IndexOf(payload[i]) * (i + 1);
        }

        return Alphabet[sum % Alphabet.Length];
    }

    private static string Format(string sixteen) =>
        $"QG-{sixteen[0..4]}-{sixteen[4..8]}-{sixteen[8..12]}-{sixteen[12..16]}";
}
