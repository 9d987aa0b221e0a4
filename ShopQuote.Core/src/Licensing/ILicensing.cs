using System;
using System.Threading;
using System.Threading.Tasks;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// A stable raw machine id.
/// </summary>
public interface IMachineId
{
    /// <summary>
    /// Only the raw id; gateway calls take a fingerprint hash instead.
    /// </summary>
    string RawId { get; }
}

/// <summary>Seat activate/deactivate/recheck.</summary>
public interface ILicenseGateway
{
    Task<SeatResult> ActivateAsync(string licenseKey, string fingerprintHash, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike activation, deactivate and recheck need an instanceId, so they act on a seat already
    /// activated.
    /// </summary>
    Task<SeatResult> DeactivateAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default);
    Task<SeatResult> RecheckAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default);
}

/// <summary>The trial-start-date seam.</summary>
public interface ITrialAnchor
{
    /// <summary>The recorded trial start, or null when none exists.</summary>
    DateTimeOffset? Read();
    /// <summary>Record the trial start.</summary>
    void Write(DateTimeOffset startedUtc);
}
