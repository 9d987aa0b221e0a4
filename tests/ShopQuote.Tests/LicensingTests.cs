/*
 * Exercises the license service's trial countdown, its lock, its refusal of activations that don't
 * verify, and the HTTP gateway's answer when nothing listens on the port. Each test builds
 * services through Service(), which joins a temp license file, an in-memory trial anchor, a
 * counting gateway and a settable clock. Tests move time by changing _time.Now and check network
 * use through _gateway.Calls. Services built within one test share the anchor, so a trial's start
 * outlives the license file that Dispose removes.
 */
using System.Net;
using System.Net.Sockets;
using ShopQuote.Core.Licensing;
using ShopQuote.Services;
using Xunit;

namespace ShopQuote.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Every key-based test uses this key, so only the changes each test makes decide the result.
    /// </summary>
    private const string Key = LicenseKeyFormat.PlayTestKey;
    // Well-formed, but its signature is not the license server's.
    private static readonly string UnsignedFile =
        $$"""{"payload":{"key":"{{Key}}","fingerprint":"f","email":"","issuedAt":"","product":"quote-guru"},"signature":"{{Convert.ToBase64String(new byte[64])}}"}""";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own file name under the temp
    /// folder.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
    private readonly FakeTime _time = new();
    private readonly FakeGateway _gateway = new();
    /// <summary>
    /// This one anchor goes to every service a test builds, which is how a second service still
    /// sees the first one's trial start.
    /// </summary>
    private readonly MemoryTrialAnchor _anchor = new();

    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// Each call makes a new service over the same file, anchor, gateway and clock, with the
    /// machine id fixed at "pc-1".
    /// </summary>
    private LicenseService Service() => new(new LicenseFileStore(_path), _anchor, _gateway,
        new FixedMachineId("pc-1"), new LicenseOptions(), _time);

    [Fact]
    public void TrialCountsDownThenLocksAndDeletingTheRecordDoesNotRestartIt()
    {
        var service = Service();
        // The first Current() starts the trial with all 14 days left.
        Assert.Equal((LicensePhase.Trial, true, 14), Read(service.Current()));
        _time.Now += TimeSpan.FromDays(13.5);
        // With 0.5 of a day remaining the count shows 1, so a part day counts as a whole day.
        Assert.Equal((LicensePhase.Trial, true, 1), Read(service.Current()));
        _time.Now += TimeSpan.FromDays(0.5);
        // At exactly 14 days the trial ends: locked, unusable, 0 days left.
        Assert.Equal((LicensePhase.Locked, false, 0), Read(service.Current()));

        File.Delete(_path);
        // A fresh service over a deleted file still reads the start from the shared anchor, so no
        // new trial begins.
        Assert.Equal(LicensePhase.Locked, Service().Current().Phase);
    }

    [Fact]
    public void ClockSetBackAfterTheTrialEndedStaysLocked()
    {
        var service = Service();
        _time.Now += TimeSpan.FromDays(15);
        Assert.Equal(LicensePhase.Locked, service.Current().Phase);
        // Setting the clock back a year after the lock neither reopens the trial nor gives back
        // days.
        _time.Now -= TimeSpan.FromDays(365);
        Assert.Equal((LicensePhase.Locked, false, 0), Read(service.Current()));
        _time.Now += TimeSpan.FromDays(365);
        Assert.Equal(LicensePhase.Locked, service.Current().Phase);
    }

    [Fact]
    public async Task MistypedKeyIsRefusedWithoutTheNetwork()
    {
        // Only the last character is changed, so the key looks right but is wrong; a non-null
        // result is the error message, and a zero call count shows that the format check alone
        // refused it.
        Assert.NotNull(await Service().ActivateAsync(Key[..^1] + (Key[^1] == 'A' ? 'B' : 'A')));
        Assert.Equal(0, _gateway.Calls);
    }

    [Theory]
    [InlineData(SeatOutcome.Rejected, "Key revoked.", "Key revoked.")]
    [InlineData(SeatOutcome.Ok, null, "This activation file is not from Quote Guru.")]
    public async Task ActivationThatDoesNotVerifyLeavesTheTrialAsItWas(
        SeatOutcome outcome, string? error, string expected)
    {
        // Both cases return a file that is well formed but unsigned: the first also carries the
        // server's own error, and the second claims success.
        _gateway.Result = new SeatResult(outcome, "seat-1", error, UnsignedFile);
        var service = Service();

        // The key is lowercased, and the Rejected case still gets the server's message back, so
        // case doesn't stop a key from reaching the gateway.
        Assert.Equal(expected, await service.ActivateAsync(Key.ToLowerInvariant()));
        Assert.Equal((LicensePhase.Trial, true, 14), Read(service.Current()));
        // The record exists because the trial started, but no key was saved from the failed
        // activation.
        Assert.Null(new LicenseFileStore(_path).Read()!.KeyProtected);
    }

    [Fact]
    public async Task StoredKeyWhoseActivationFileDoesNotVerifyIsNotLicensed()
    {
        // The stored record mimics a full activation for this machine's fingerprint: a trial
        // started 20 days ago, a protected key, a seat id, and a last check 8 days ago; only the
        // activation file's signature is wrong.
        var fingerprint = Fingerprint.Hash("pc-1");
        new LicenseFileStore(_path).Write(new LicenseRecord
        {
            TrialStartedUtc = _time.Now.AddDays(-20),
            KeyProtected = KeyProtector.Protect(Key, fingerprint),
            FingerprintHash = fingerprint,
            InstanceId = "seat-1",
            ActivationFile = UnsignedFile.Replace("\"f\"", $"\"{fingerprint}\""),
            LastCheckUtc = _time.Now.AddDays(-8),
        });
        var service = Service();

        // With the file failing verification and the trial over, the service is locked rather than
        // licensed.
        Assert.Equal((LicensePhase.Locked, false, 0), Read(service.Current()));
        await service.RecheckIfDueAsync();
        // No call is made, so the recheck is skipped for a stored license that doesn't verify.
        Assert.Equal(0, _gateway.Calls);
    }

    [Fact]
    public async Task GatewayReportsAClosedPortAsUnreachable()
    {
        // Port 0 has the OS pick a free port; stopping the listener leaves that port closed before
        // the gateway tries it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var gateway = new OwnLicenseGateway(new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") });

        var result = await gateway.ActivateAsync(Key, "f");

        Assert.Equal(SeatOutcome.Unreachable, result.Outcome);
        Assert.StartsWith("Could not reach the license server", result.Error);
    }

    /// <summary>
    /// Flattens a status to a tuple so phase, use and days left compare in one assert.
    /// </summary>
    private static (LicensePhase, bool, int) Read(LicenseStatus s) => (s.Phase, s.CanUseApp, s.TrialDaysLeft);

    private sealed class FakeTime : TimeProvider
    {
        /// <summary>
        /// A public mutable field, so tests move the clock forward or back by adding to it.
        /// </summary>
        public DateTimeOffset Now = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class FakeGateway : ILicenseGateway
    {
        /// <summary>
        /// Unreachable until a test sets another result, so a test that doesn't set one never gets
        /// an activation.
        /// </summary>
        public SeatResult Result = SeatResult.Unreachable("offline");
        public int Calls;

        public Task<SeatResult> ActivateAsync(string licenseKey, string fingerprintHash, CancellationToken cancellationToken = default) => Answer();
        public Task<SeatResult> DeactivateAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default) => Answer();
        public Task<SeatResult> RecheckAsync(string licenseKey, string fingerprintHash, string instanceId, CancellationToken cancellationToken = default) => Answer();

        private Task<SeatResult> Answer()
        {
            // Activate, deactivate and recheck all count here, so Calls counts every gateway use.
            Calls++;
            return Task.FromResult(Result);
        }
    }
}
