using System.Text.Json;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// Non-secret licensing switches, read from a bundled file and an optional user override.
/// </summary>
public sealed class LicenseOptions
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Days before a key must re-validate.</summary>
    public int RecheckDays { get; set; } = 7;

    /// <summary>Quiet window after the due date before requiring reconnection.</summary>
    public int GraceDays { get; set; } = 7;

    /// <summary>Built-in trial length in days.</summary>
    public int TrialDays { get; set; } = 14;

    /// <summary>Reserved switch; not taken from the option files.</summary>
    public bool AcceptStoreKeys { get; set; }

    /// <summary>
    /// Applies the bundled file, then the user file. Values outside 1..90 fall back to
    /// their defaults.
    /// </summary>
    public static LicenseOptions Load(string? bundledPath, string? userPath)
    {
        // Starting from defaults means missing or unreadable files still yield 14, 7 and 7.
        var opts = new LicenseOptions();
        ApplyFile(opts, bundledPath);
        ApplyFile(opts, userPath);

        // Range checks run after both files, so an out-of-range value resets to the built-in
        // default, not to the bundled file's value.
        if (opts.TrialDays is < 1 or > 90)
        {
            opts.TrialDays = 14;
        }

        if (opts.RecheckDays is < 1 or > 90)
        {
            opts.RecheckDays = 7;
        }

        if (opts.GraceDays is < 1 or > 90)
        {
            opts.GraceDays = 7;
        }

        return opts;
    }

    private static void ApplyFile(LicenseOptions options, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<LicenseOptions>(File.ReadAllText(path), Json);
            if (loaded is null)
            {
                return;
            }

            // Zero or negative values in a file leave the earlier value in place.
            if (loaded.TrialDays > 0)
            {
                options.TrialDays = loaded.TrialDays;
            }

            if (loaded.RecheckDays > 0)
            {
                options.RecheckDays = loaded.RecheckDays;
            }

            if (loaded.GraceDays > 0)
            {
                options.GraceDays = loaded.GraceDays;
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
    }
}
