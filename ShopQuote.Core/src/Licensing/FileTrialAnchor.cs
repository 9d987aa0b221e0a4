/*
 * Keeps the trial start in a text file as an invariant round-trip ("O") timestamp.
 */
using System.Globalization;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// Trial anchor kept in a plain file as a round-trip timestamp.
/// </summary>
public sealed class FileTrialAnchor : ITrialAnchor
{
    private readonly string _path;

    public FileTrialAnchor(string path) => _path = path;

    public DateTimeOffset? Read()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        // Surrounding whitespace is trimmed, and text that does not parse gives null, the same as
        // a missing file.
        return DateTimeOffset.TryParse(
            File.ReadAllText(_path).Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var value)
            ? value
            : null;
    }

    public void Write(DateTimeOffset startedUtc)
    {
        var dir = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so no directory is created.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        File.WriteAllText(_path, startedUtc.ToString("O", CultureInfo.InvariantCulture));
    }
}
