/*
 * Supplies a raw machine id: the trimmed Windows MachineGuid, otherwise machine and user names
 * joined by a pipe.
 */
using System.Security;
using Microsoft.Win32;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// MachineGuid where available, with a machine-and-user name fallback.
/// </summary>
public sealed class DefaultMachineId : IMachineId
{
    /// <summary>
    /// Read runs once per instance, when it is constructed.
    /// </summary>
    public string RawId { get; } = Read();

    private static string Read()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid.Trim();
                }
            }
            catch (SecurityException) { }
            catch (IOException) { }
        }

        // Also reached when the value is missing or blank, or reading throws a security or IO
        // error.
        return Environment.MachineName + "|" + Environment.UserName;
    }
}
