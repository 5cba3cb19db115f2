namespace TorviRo.Common.Catalog;

/// <summary>The curated known-uninstaller catalog: one entry per known app.</summary>
public sealed record Catalog
{
    public IReadOnlyList<CatalogEntry> Entries { get; init; } = [];
}

/// <summary>A known app: the exe it runs as, its friendly name and its category.</summary>
public sealed record CatalogEntry(string ExeName, string DisplayName, string? Category = null);
