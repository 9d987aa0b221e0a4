namespace ShopQuote.Core.Licensing;

/// <summary>
/// Trial, activation, recheck and deactivation for this PC. Licensed only while the stored record
/// belongs to this PC's fingerprint, its key unprotects and its activation file verifies.
/// </summary>
public sealed class LicenseService
{
    private readonly LicenseFileStore _store;
    private readonly ITrialAnchor _anchor;
    private readonly ILicenseGateway _gateway;
    private readonly LicenseOptions _options;
    private readonly TimeProvider _time;
    private readonly string _fingerprint;

    public LicenseService(LicenseFileStore store, ITrialAnchor anchor, ILicenseGateway gateway,
        IMachineId machineId, LicenseOptions options, TimeProvider time)
    {
        _store = store;
        _anchor = anchor;
        _gateway = gateway;
        _options = options;
        _time = time;
        _fingerprint = Fingerprint.Hash(machineId.RawId);
        // The first run anchors the trial.
        Load();
    }

    public LicenseStatus Current()
    {
        var record = Load();
        var now = _time.GetUtcNow();
        var used = (int)Math.Floor((now - record.TrialStartedUtc).TotalDays);
        var daysLeft = Math.Clamp(_options.TrialDays - used, 0, _options.TrialDays);

        if (IsLicensed(record, out _))
        {
            var overdue = now >= LastCheck(record).AddDays(_options.RecheckDays + _options.GraceDays);
            return new LicenseStatus(LicensePhase.Licensed, !overdue, daysLeft,
                overdue ? "License check needed" : "Licensed", record.KeyHint ?? "",
                record.LastCheckUtc, overdue);
        }

        // A clock that reads earlier than the trial's start (set back, or the start moved ahead)
        // gets no trial.
        return daysLeft > 0 && now >= record.TrialStartedUtc
            ? new LicenseStatus(LicensePhase.Trial, true, daysLeft,
                daysLeft == 1 ? "Trial · 1 day left" : $"Trial · {daysLeft} days left", "", null)
            : new LicenseStatus(LicensePhase.Locked, false, 0, "Trial ended", "", null);
    }

    /// <summary>Null on success, else the message to show.</summary>
    public async Task<string?> ActivateAsync(string key)
    {
        // A mistyped key is refused here, without the network.
        if (!LicenseKeyFormat.TryCanonical(key, out var canonical))
        {
            return "That is not a valid license key. Check it and try again.";
        }

        var result = await _gateway.ActivateAsync(canonical, _fingerprint);
        if (result.Outcome != SeatOutcome.Ok)
        {
            return result.Error ?? (result.Outcome == SeatOutcome.Unreachable
                ? "Could not reach the license server. The trial goes on."
                : "The license server refused this key.");
        }

        if (!ActivationFile.TryVerify(result.ActivationFile, QuoteGuruLicenseKey.PublicKey, _fingerprint,
                out _, out var error))
        {
            return error;
        }

        var record = Load();
        var now = _time.GetUtcNow();
        record.KeyProtected = KeyProtector.Protect(canonical, _fingerprint);
        record.KeyHash = LicenseKeyFormat.Hash(canonical);
        record.KeyHint = LicenseKeyFormat.Hint(canonical);
        record.FingerprintHash = _fingerprint;
        record.InstanceId = result.InstanceId;
        record.ActivationFile = result.ActivationFile;
        record.ActivatedUtc = now;
        record.LastCheckUtc = now;
        _store.Write(record);
        return null;
    }

    /// <summary>Frees this PC's seat; the key is cleared only when the server confirms.</summary>
    public async Task<string?> DeactivateAsync()
    {
        var record = Load();
        var key = StoredKey(record);
        if (key is null || record.InstanceId is null)
        {
            return "This PC holds no license to deactivate.";
        }

        var result = await _gateway.DeactivateAsync(key, _fingerprint, record.InstanceId);
        if (result.Outcome != SeatOutcome.Ok)
        {
            return result.Error ?? "The license server did not free the seat.";
        }

        ClearKey(record);
        _store.Write(record);
        return null;
    }

    /// <summary>Clears the key and seat here (the trial start stays), then frees the seat if the
    /// server answers.</summary>
    public async Task ResetThisPcAsync()
    {
        var record = Load();
        var key = StoredKey(record);
        var instanceId = record.InstanceId;
        ClearKey(record);
        _store.Write(record);
        if (key is not null && instanceId is not null)
        {
            await _gateway.DeactivateAsync(key, _fingerprint, instanceId);
        }
    }

    /// <summary>
    /// Rechecks the key once RecheckDays have passed since the last check: Ok moves the last
    /// check, Rejected removes the key, Unreachable changes nothing.
    /// </summary>
    public async Task RecheckIfDueAsync()
    {
        var record = Load();
        if (!IsLicensed(record, out var key) ||
            _time.GetUtcNow() < LastCheck(record).AddDays(_options.RecheckDays))
        {
            return;
        }

        var result = await _gateway.RecheckAsync(key, _fingerprint, record.InstanceId ?? "");
        if (result.Outcome == SeatOutcome.Unreachable)
        {
            return;
        }

        record = Load();
        if (result.Outcome == SeatOutcome.Ok)
        {
            record.LastCheckUtc = _time.GetUtcNow();
        }
        else
        {
            ClearKey(record);
        }

        _store.Write(record);
    }

    /// <summary>
    /// The stored record with the trial start set to the earliest known one (anchor or record, or
    /// now on first run), written back to both where it differs.
    /// </summary>
    private LicenseRecord Load()
    {
        var record = _store.Read() ?? new LicenseRecord();
        var anchored = _anchor.Read();
        DateTimeOffset? known = record.TrialStartedUtc == default ? null : record.TrialStartedUtc;
        if (anchored is not null && (known is null || anchored < known))
        {
            known = anchored;
        }

        // A known start is kept as it is; Current() locks while the clock reads earlier than it.
        var start = known ?? _time.GetUtcNow();
        if (record.TrialStartedUtc != start)
        {
            record.TrialStartedUtc = start;
            _store.Write(record);
        }

        if (anchored != start)
        {
            _anchor.Write(start);
        }

        return record;
    }

    /// <summary>The plain key when the record belongs to this PC and unprotects, else null.</summary>
    private string? StoredKey(LicenseRecord record) =>
        record.KeyProtected is not null && record.FingerprintHash == _fingerprint
            ? KeyProtector.Unprotect(record.KeyProtected, _fingerprint)
            : null;

    private bool IsLicensed(LicenseRecord record, out string key)
    {
        key = StoredKey(record) ?? "";
        return key.Length > 0 &&
               ActivationFile.TryVerify(record.ActivationFile, QuoteGuruLicenseKey.PublicKey, _fingerprint,
                   out _, out _);
    }

    private DateTimeOffset LastCheck(LicenseRecord record) =>
        record.LastCheckUtc ?? record.ActivatedUtc ?? DateTimeOffset.MinValue;

    private static void ClearKey(LicenseRecord record)
    {
        record.KeyProtected = null;
        record.KeyHash = null;
        record.KeyHint = null;
        record.FingerprintHash = null;
        record.InstanceId = null;
        record.ActivationFile = null;
        record.ActivatedUtc = null;
        record.LastCheckUtc = null;
    }
}
