namespace TorviRo.Common.Inventory;

using System.Collections.Generic;
using TorviRo.Common.Catalog;

/// <summary>
/// Supplies the discovered-app inventory surfaced to the service's IPC consumer (<c>GetAppInventory</c>,
/// MasterDesign.md §9.4). Consumers depend on this interface only, so they stay independent of the
/// enumeration/normalisation machinery behind it.
/// </summary>
public interface IAppInventoryProvider
{
    /// <summary>The last completed scan's merged inventory. Empty before any scan has completed.</summary>
    IReadOnlyList<InventoryAppEntry> GetInventory();

    /// <summary>The curated known-uninstaller catalog (MasterDesign.md §9.4a).</summary>
    Catalog GetCatalog();
}
