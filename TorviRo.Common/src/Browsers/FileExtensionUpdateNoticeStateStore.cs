/*
 * Keeps the tray's extension update-notice state in a JSON file: the time each browser was first
 * seen below the minimum version, and when the notice was last shown. Load and Save share only the
 * file path. A missing, corrupt or unreadable file loads as empty state, and a failed write is
 * dropped, so file and JSON errors in the handled set never reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviRo.Common.Browsers;

public sealed class FileExtensionUpdateNoticeStateStore : IExtensionUpdateNoticeStateStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, and a null
    /// LastShownUtc is left out of the file instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;

    public FileExtensionUpdateNoticeStateStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrivafenGuard",
        "tray-extension-update-notice.json");

    public ExtensionUpdateNoticeState Load()
    {
        try
        {
            if (!File.Exists(_path)) return ExtensionUpdateNoticeState.Empty;
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path), JsonOptions);
            if (dto is null) return ExtensionUpdateNoticeState.Empty;

            // Keys that differ only in case, such as "Chrome" and "chrome", merge into one entry,
            // and the later one in file order wins. The cap counts these merged keys.
            var clean = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in dto.FirstSeenBelowUtc ?? [])
            {
                // Defensive cap: at most 32 entries with keys of at most 32 characters.
                if (clean.Count >= ExtensionUpdateNoticeTracker.MaxTrackedBrowsers) break;
                if (string.IsNullOrWhiteSpace(key) || key.Length > 32) continue;
                clean[key] = value;
            }
            return new ExtensionUpdateNoticeState(clean, dto.LastShownUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Treat an unreadable or corrupt file as empty.
            return ExtensionUpdateNoticeState.Empty;
        }
    }

    public void Save(ExtensionUpdateNoticeState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Plain atomic temp+replace - this holds no secrets.
            var dto = new Dto
            {
                FirstSeenBelowUtc = new Dictionary<string, DateTimeOffset>(state.FirstSeenBelowUtc, StringComparer.OrdinalIgnoreCase),
                LastShownUtc = state.LastShownUtc
            };
            // The move replaces the target in one step, so a write that stops partway leaves the
            // previous file intact. A .tmp file left by an earlier failure is overwritten by the
            // next save.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(dto, JsonOptions));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Persistence is only a convenience - never fail the tray over it.
        }
    }

    /// <summary>
    /// Both members are nullable, so a file missing either field still loads, and a missing
    /// FirstSeenBelowUtc is read as no entries.
    /// </summary>
    private sealed class Dto
    {
        public Dictionary<string, DateTimeOffset>? FirstSeenBelowUtc { get; set; }
        public DateTimeOffset? LastShownUtc { get; set; }
    }
}
