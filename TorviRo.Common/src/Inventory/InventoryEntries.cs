namespace TorviRo.Common.Inventory;

/// <summary>One app of the merged inventory.</summary>
public sealed record InventoryAppEntry(string DisplayName, string? ExeName, string? Category = null);

/// <summary>An HKLM uninstall subkey's DisplayName, DisplayIcon and DisplayVersion.</summary>
public sealed record RegistryUninstallEntry(string DisplayName, string? DisplayIcon, string? DisplayVersion);

/// <summary>A running process with its main-module path.</summary>
public sealed record RunningProcessEntry(string ExeName, string FullPath);

/// <summary>A Start Menu .lnk shortcut and the target it points at.</summary>
public sealed record StartMenuShortcutEntry(string Name, string TargetPath);
