// SKELETON ONLY (to be replaced).
using System.Net.Http;
using ShopQuote.Core.Licensing;

namespace ShopQuote.Services;

public sealed class OwnLicenseGateway : ILicenseGateway
{
    public OwnLicenseGateway(HttpClient http) { }
    public Task<SeatResult> ActivateAsync(string licenseKey, string fingerprintHash, CancellationToken cancellationToken = default) => Task.FromResult(SeatResult.Unreachable("x"));
    public Task<SeatResult> DeactivateAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default) => Task.FromResult(SeatResult.Unreachable("x"));
    public Task<SeatResult> RecheckAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default) => Task.FromResult(SeatResult.Unreachable("x"));
}
