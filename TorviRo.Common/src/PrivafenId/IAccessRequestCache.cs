using System;
using System.Collections.Generic;

namespace TorviRo.Common.PrivafenId;

/// <summary>
/// Per-device fleet access-request cache. <see cref="Replace"/> swaps the cached list;
/// <see cref="LastRefreshUtc"/> tells when it was last refreshed.
/// </summary>
public interface IAccessRequestCache
{
    /// <summary>
    /// Nullable, so callers must handle a device that has no refresh recorded.
    /// </summary>
    DateTimeOffset? LastRefreshUtc(string deviceRecordId);
    bool HasPending(string deviceRecordId);
    /// <summary>
    /// Only Replace is given a time; it swaps the whole list for that deviceRecordId.
    /// </summary>
    void Replace(string deviceRecordId, IReadOnlyList<FleetAccessRequest> requests, DateTimeOffset now);
    /// <summary>
    /// Changes one entry and takes no time argument, unlike Replace.
    /// </summary>
    void Upsert(string deviceRecordId, FleetAccessRequest request);
    IReadOnlyList<FleetAccessRequest> Snapshot(string deviceRecordId);
}
