namespace TorviRo.Common.Inventory;

/// <summary>Maps a friendly app name a parent types ("Roblox") to an exe name from the local app inventory.</summary>
public static class FriendlyAppNameResolver
{
    /// <summary>The exe of the app whose name is exactly what was typed (ignoring case), or null.</summary>
    public static string? ResolveLocal(string? typed, IReadOnlyList<(string DisplayName, string ExeName)>? inventory)
    {
        var name = typed?.Trim();
        if (string.IsNullOrEmpty(name) || inventory is null)
            return null;
        return inventory.FirstOrDefault(app => !string.IsNullOrWhiteSpace(app.ExeName)
            && (string.Equals(app.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(app.ExeName), name, StringComparison.OrdinalIgnoreCase))).ExeName;
    }

    /// <summary>Up to <paramref name="max"/> distinct exe names whose app name or exe name starts with what was typed.</summary>
    public static IReadOnlyList<string> ResolveLocalCandidates(string? typed, IReadOnlyList<(string DisplayName, string ExeName)>? inventory, int max)
    {
        var prefix = typed?.Trim();
        if (string.IsNullOrEmpty(prefix) || inventory is null)
            return [];
        return inventory
            .Where(app => !string.IsNullOrWhiteSpace(app.ExeName)
                && (app.DisplayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || app.ExeName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            .Select(app => app.ExeName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }
}

/// <summary>The app name sent for an online lookup.</summary>
public static class OnlineAppNameQuery
{
    public const int MaxLength = 64;

    /// <summary>The name with its spaces collapsed, or null when it is no plausible app name (too short or long, no letter, a path).</summary>
    public static string? Normalize(string? typed)
    {
        var name = string.Join(' ', (typed ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return name.Length is >= 2 and <= MaxLength && name.Any(char.IsLetter) && name.IndexOfAny(['\\', '/', ':']) < 0
            ? name
            : null;
    }
}
