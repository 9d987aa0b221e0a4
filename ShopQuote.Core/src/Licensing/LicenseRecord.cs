namespace ShopQuote.Core.Licensing;

/// <summary>
/// What is persisted between runs. Holds no raw machine id and no plaintext key.
/// </summary>
public sealed class LicenseRecord
{
    /// <summary>First-launch anchor.</summary>
    public DateTimeOffset TrialStartedUtc { get; set; }

    /// <summary>License key encrypted with a key derived from the fingerprint hash; null if unlicensed.</summary>
    public string? KeyProtected { get; set; }

    /// <summary>Namespaced hash of the key.</summary>
    public string? KeyHash { get; set; }

    /// <summary>Last four characters only, safe to display.</summary>
    public string? KeyHint { get; set; }

    /// <summary>Fingerprint hash this key was validated against.</summary>
    public string? FingerprintHash { get; set; }

    /// <summary>
    /// Property names become camelCase JSON keys via the store's options, so renaming any property
    /// here drops that value from files already saved.
    /// </summary>
    public string? InstanceId { get; set; }

    /// <summary>The activation token for this seat, as the server issued it.</summary>
    public string? ActivationFile { get; set; }

    public DateTimeOffset? ActivatedUtc { get; set; }

    public DateTimeOffset? LastCheckUtc { get; set; }
}
