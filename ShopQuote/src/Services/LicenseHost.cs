using System.Net.Http;
using ShopQuote.Core.Data;
using ShopQuote.Core.Licensing;

namespace ShopQuote.Services;

/// <summary>Builds the wired-up license service at startup, with options loaded from
/// license.settings.json in the app folder and in the data folder.</summary>
public static class LicenseHost
{
    public static LicenseService CreateDefault()
    {
        // If the database path has no directory part, the path itself is used as the data folder.
        var dataDir = Path.GetDirectoryName(ShopDatabase.DefaultDatabasePath())
                      ?? ShopDatabase.DefaultDatabasePath();
        Directory.CreateDirectory(dataDir);
        var options = LicenseOptions.Load(
            Path.Combine(AppContext.BaseDirectory, "license.settings.json"),
            Path.Combine(dataDir, "license.settings.json"));
        // Set after loading, so this value wins over whatever the settings files say.
        options.AcceptStoreKeys = true;
        // Bounds each request to the license server at eight seconds.
        ILicenseGateway gateway = new OwnLicenseGateway(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
        // Trial anchored both in a file and in the registry; reading takes the earlier value.
        ITrialAnchor anchor = new EarliestTrialAnchor(
            new FileTrialAnchor(Path.Combine(dataDir, "trial.anchor")),
            new RegistryTrialAnchor());
        return new LicenseService(new LicenseFileStore(Path.Combine(dataDir, "license.json")), anchor,
                                  gateway, new DefaultMachineId(), options, TimeProvider.System);
    }
}

/// <summary>Two independent anchors; the trial's start is the earliest one found, so
/// deleting either channel clears nothing.</summary>
public sealed class EarliestTrialAnchor : ITrialAnchor
{
    private readonly ITrialAnchor[] _anchors;
    public EarliestTrialAnchor(params ITrialAnchor[] anchors) { _anchors = anchors; }
    /// <summary>
    /// Anchors that read null are skipped. The result is null only when no anchor holds a value.
    /// </summary>
    public DateTimeOffset? Read()
    {
        DateTimeOffset? earliest = null;
        foreach (var anchor in _anchors)
        {
            var t = anchor.Read();
            if (t is not null && (earliest is null || t < earliest)) earliest = t;
        }
        return earliest;
    }
    /// <summary>
    /// Writes the same start to every anchor, in order. An anchor that throws stops the ones after
    /// it.
    /// </summary>
    public void Write(DateTimeOffset startedUtc) { foreach (var a in _anchors) a.Write(startedUtc); }
}
