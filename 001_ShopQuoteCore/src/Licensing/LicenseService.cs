// SKELETON ONLY (to be replaced).
namespace ShopQuote.Core.Licensing;

public sealed class LicenseService
{
    public LicenseService(LicenseFileStore store, ITrialAnchor anchor, ILicenseGateway gateway,
        IMachineId machineId, LicenseOptions options, TimeProvider time)
    {
    }

    public LicenseStatus Current() => new(LicensePhase.Trial, true, 14, "Trial", "", null);
    public Task<string?> ActivateAsync(string key) => Task.FromResult<string?>(null);
    public Task<string?> DeactivateAsync() => Task.FromResult<string?>(null);
    public Task ResetThisPcAsync() => Task.CompletedTask;
    public Task RecheckIfDueAsync() => Task.CompletedTask;
}
