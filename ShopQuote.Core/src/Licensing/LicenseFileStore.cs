using System.Text.Json;

namespace ShopQuote.Core.Licensing;

/// <summary>
/// Reads and writes the local license record as JSON. The record holds the key only in
/// its encrypted form.
/// </summary>
public sealed class LicenseFileStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _path;
    /// <summary>
    /// Serializes Read and Write on this instance, so a read from the same store never sees a
    /// half-written file; other instances and processes are not covered.
    /// </summary>
    private readonly object _gate = new();

    public LicenseFileStore(string path) => _path = path;

    /// <summary>The saved record, or null when there is none or it cannot be read.</summary>
    public LicenseRecord? Read()
    {
        lock (_gate)
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            try
            {
                // A file holding only the JSON literal null deserializes to null, which callers
                // see the same as no record.
                return JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(_path), Json);
            }
            catch (JsonException) { return null; }
            catch (IOException) { return null; }
        }
    }

    public void Write(LicenseRecord record)
    {
        lock (_gate)
        {
            var dir = Path.GetDirectoryName(_path);
            // A bare file name has no directory part, so creation is skipped and the file is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(_path, JsonSerializer.Serialize(record, Json));
        }
    }
}
