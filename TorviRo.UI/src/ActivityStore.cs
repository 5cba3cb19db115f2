using System.IO;
using System.Text.Json;

namespace TorviRo.UI;

public enum AppTheme
{
    Light,
    Dark,
}

/// <summary>The UI's own small settings, kept as a JSON file under the user's local application data.</summary>
public sealed class ActivityStore(string? filePath = null)
{
    private readonly string _filePath = filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorviRo", "ui-settings.json");

    /// <summary>The stored value, or <paramref name="fallback"/> when there is none or the file is unreadable.</summary>
    public string LoadSetting(string key, string fallback)
        => Load().TryGetValue(key, out var value) ? value : fallback;

    public void SaveSetting(string key, string value)
    {
        var settings = Load();
        settings[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings));
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
