/*
 * Keeps the trial start as a round-trip string value in the current user's registry hive; off
 * Windows, Read gives null and Write does nothing.
 */
using System.Globalization;
using System.Security;
using Microsoft.Win32;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// Trial anchor kept under the current user's registry hive as a string value.
/// </summary>
public sealed class RegistryTrialAnchor : ITrialAnchor
{
    public const string KeyPath = @"Software\CyneVex\Quote Guru";
    private const string ValueName = "TrialStartedUtc";

    public DateTimeOffset? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key, a non-string value or unparsable text all give null.
            return key?.GetValue(ValueName) is string raw &&
                   DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind, out var value)
                ? value
                : null;
        }
        catch (SecurityException) { return null; }
    }

    public void Write(DateTimeOffset startedUtc)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // CreateSubKey opens the key or creates it, so the first Write works; security and
            // access failures leave the anchor unwritten.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(ValueName, startedUtc.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (SecurityException) { }
        catch (UnauthorizedAccessException) { }
    }
}
