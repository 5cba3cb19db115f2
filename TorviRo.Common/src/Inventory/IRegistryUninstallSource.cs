namespace TorviRo.Common.Inventory;

using System.Collections.Generic;

/// <summary>
/// Reads both the 64-bit and WOW6432Node uninstall subkeys of HKLM (MasterDesign.md §9.4),
/// enumerating each subkey and pulling <c>DisplayName</c>/<c>DisplayIcon</c>/<c>DisplayVersion</c>.
/// Tests inject a deterministic in-memory fake.
/// </summary>
public interface IRegistryUninstallSource
{
    /// <summary>All parseable uninstall entries across both hives. Implementation may return
    /// possibly-overlapping entries; unreadable subkeys are skipped, never throw.</summary>
    IReadOnlyList<RegistryUninstallEntry> Read();
}
