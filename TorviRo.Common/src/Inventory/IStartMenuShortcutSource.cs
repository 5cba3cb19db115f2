namespace TorviRo.Common.Inventory;

using System.Collections.Generic;

/// <summary>
/// Enumerates .lnk Start Menu shortcuts across the per-user profiles and the common
/// all-users folder (MasterDesign.md §9.4). The real implementation works behind an
/// "available and non-fatal" contract - a missing/inaccessible folder or an unreadable .lnk
/// yields a diagnostic, never an abort. Tests inject a deterministic in-memory fake instead.
/// </summary>
public interface IStartMenuShortcutSource
{
    /// <summary>All parseable .lnk shortcuts under the configured roots. Never throws on a
    /// missing/inaccessible/unreadable item; the implementation records discovery diagnostics
    /// internally instead.</summary>
    IReadOnlyList<StartMenuShortcutEntry> Read();
}
