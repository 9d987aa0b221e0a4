using System;
using System.Linq;
using System.Reflection;

namespace ShopQuote.ViewModels;

/// <summary>
/// Read-only About dialog content. The version line is derived from the assembly's
/// informational version and then normalized to a three-part label, so "Version 1.0.7"
/// is shown rather than "Version 1.0.7.0" when the revision is zero or missing.
/// </summary>
public class AboutViewModel : ViewModelBase
{
    /// <summary>
    /// The string is built once per instance, when the view model is constructed.
    /// </summary>
    public string VersionLine { get; } = "Version " + ReadVersion();

    private static string ReadVersion()
    {
        string? informational = typeof(AboutViewModel).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // Strip any "+hash" suffix the SDK appends.
        string raw = !string.IsNullOrWhiteSpace(informational)
            ? informational!.Split('+')[0]
            : typeof(AboutViewModel).Assembly.GetName().Version?.ToString() ?? "1.0.7";

        // Drop the revision segment when it is zero or missing.
        if (Version.TryParse(raw, out Version? parsed))
        {
            if (parsed.Revision <= 0)
            {
                // For a two-part version such as "2.1", Build is -1, so Math.Max shows "2.1.0".
                return $"{parsed.Major}.{parsed.Minor}.{Math.Max(parsed.Build, 0)}";
            }
        }
        // A nonzero revision, or text Version cannot parse (such as a prerelease label), is shown
        // unchanged.
        return raw;
    }
}
