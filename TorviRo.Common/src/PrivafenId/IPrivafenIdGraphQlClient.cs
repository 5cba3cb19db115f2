/*
 * Contract for reading a device with its restriction rows and for writing restriction rows and app
 * telemetry. A restriction write names the feature, its enabled flag and items, and can carry an
 * optional revision and row metadata. Telemetry writes send either the installed-app list or the
 * usage entries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.PrivafenId;

public interface IPrivafenIdGraphQlClient
{
    /// <summary>
    /// Keyed by the unique device id, while the three writes take deviceId.
    /// </summary>
    Task<FetchDeviceResult> FetchDeviceAsync(string accessToken, string uniqueDeviceId, CancellationToken ct = default);

    Task<MutateRestrictionResult> UpdateRestrictionAsync(
        string accessToken,
        string deviceId,
        string featureId,
        bool isEnable,
        IReadOnlyList<PrivafenRestrictedItem> restrictedItems,
        int? ifRev,
        IReadOnlyList<PrivafenMetadataEntry>? rowMetadata = null,
        CancellationToken ct = default);

    Task<TelemetryMutationResult> UpdateInstalledAppsAsync(string accessToken, string deviceId, IReadOnlyList<PrivafenInstalledApp> apps, CancellationToken ct = default);

    Task<TelemetryMutationResult> UpdateAppUsageAsync(string accessToken, string deviceId, IReadOnlyList<PrivafenAppUsageEntry> entries, CancellationToken ct = default);
}
