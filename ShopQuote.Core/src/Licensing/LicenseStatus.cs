namespace ShopQuote.Core.Licensing;

/// <summary>Evaluation result for the current run.</summary>
public sealed record LicenseStatus(
    LicensePhase Phase,
    bool CanUseApp,
    int TrialDaysLeft,
    string Caption,
    string KeyHint,
    DateTimeOffset? LastCheckUtc,
    bool CheckOverdue = false);
