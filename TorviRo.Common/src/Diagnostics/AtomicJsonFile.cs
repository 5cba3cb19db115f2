using System.IO.Compression;
using System.Text.Json;

namespace TorviRo.Common.Diagnostics;

/// <summary>
/// Reads and writes a state file atomically (write a temp file, then move it over the
/// original). A run interrupted mid-write therefore leaves either the old file or the new
/// one, never a truncated file the next run would misread as "nothing ever happened".
/// </summary>
internal sealed class AtomicJsonFile<T> where T : class, new()
{
    private readonly string _path;
    private readonly Action<string>? _log;

    public AtomicJsonFile(string path, Action<string>? log)
    {
        _path = path;
        _log = log;
    }

    public T Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new T();
            }

            // A file holding JSON null deserializes to null and yields a fresh instance.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(_path)) ?? new T();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A corrupt state file must degrade to "empty state" rather than crash the run:
            // losing retention bookkeeping is recoverable, a crashed diagnostics pass is not.
            _log?.Invoke($"Diagnostics state {Path.GetFileName(_path)} could not be read: {e.GetType().Name}");
            return new T();
        }
    }

    public void Save(T value)
    {
        try
        {
            // The target folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temp file sits beside the target so the move stays within one volume.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value));
            // The overwriting move replaces the old state in one step; an interrupted write leaves
            // only the temp file behind.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke($"Diagnostics state {Path.GetFileName(_path)} could not be saved: {e.GetType().Name}");
        }
    }
}
