namespace ShopQuote.Core.Licensing;

/// <summary>The app-layer license state.</summary>
public enum LicensePhase
{
    Trial,
    Licensed,
    Locked
}

/// <summary>
/// Three-way seat outcome.
/// </summary>
public enum SeatOutcome
{
    Ok,
    Rejected,
    /// <summary>
    /// Unreachable stays distinct from Rejected: no answer is not a refusal.
    /// </summary>
    Unreachable
}
