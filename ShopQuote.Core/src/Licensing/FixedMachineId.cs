namespace ShopQuote.Core.Licensing;

/// <summary>For tests: a fixed raw id, so fingerprint behaviour is deterministic.</summary>
public sealed class FixedMachineId : IMachineId
{
    /// <summary>
    /// Stored as given; Fingerprint.Hash trims it before hashing.
    /// </summary>
    public FixedMachineId(string rawId) => RawId = rawId;
    public string RawId { get; }
}
