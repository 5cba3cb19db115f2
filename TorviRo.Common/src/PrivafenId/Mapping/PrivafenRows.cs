namespace TorviRo.Common.PrivafenId.Mapping;

/// <summary>One restricted item of a restriction row: its <see cref="PrivafenItemTypes"/> type and value.</summary>
public sealed record PrivafenRestrictedItem(string Type, string Value, string? BlockingMode = null, int? DurationMinutes = null);

/// <summary>A key/value note carried on a restriction row.</summary>
public sealed record PrivafenMetadataEntry(string Key, string Value);

/// <summary>One row of the PRIVAFEN <c>restrictions</c> table.</summary>
public sealed record PrivafenRestrictionRow(string FeatureId, bool IsEnable, IReadOnlyList<PrivafenRestrictedItem> RestrictedItems, int? Rev = null, IReadOnlyList<PrivafenMetadataEntry>? Metadata = null);

/// <summary>An app installed on the device, as sent to Privafen ID.</summary>
public sealed record PrivafenInstalledApp(string Name, string PackageName);

/// <summary>Usage of one app on one day, as sent to Privafen ID.</summary>
public sealed record PrivafenAppUsageEntry(string PackageName, DateOnly Date, int Seconds);
