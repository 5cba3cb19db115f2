/*
 * Keeps the site-access request list for one device record in memory, with every access under a
 * single lock. Replace installs a full list and its refresh time, and Upsert puts one request
 * first. Either call with a different device record id drops the previous device's data. Reads for
 * any other id answer as if nothing were cached.
 */
namespace TorviRo.Common.PrivafenId;

// The site-access queue for one claimed device, held in memory only.
public sealed class InMemoryAccessRequestCache : IAccessRequestCache
{
    /// <summary>
    /// Replace and Upsert both cut the list to this many entries, keeping the earliest ones in list
    /// order.
    /// </summary>
    public const int MaxRequests = 100;

    private readonly object _lock = new();
    private string? _deviceRecordId;
    private IReadOnlyList<FleetAccessRequest> _requests = [];
    private DateTimeOffset? _lastRefreshUtc;

    public DateTimeOffset? LastRefreshUtc(string deviceRecordId)
    {
        lock (_lock) return IsCurrent(deviceRecordId) ? _lastRefreshUtc : null;
    }

    public bool HasPending(string deviceRecordId)
    {
        lock (_lock)
        {
            return IsCurrent(deviceRecordId) &&
                   _requests.Any(r => string.Equals(r.State, "PENDING", StringComparison.Ordinal));
        }
    }

    public void Replace(string deviceRecordId, IReadOnlyList<FleetAccessRequest> requests, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRecordId);
        ArgumentNullException.ThrowIfNull(requests);
        lock (_lock)
        {
            _deviceRecordId = deviceRecordId;
            // For example, an incoming list of 150 keeps its first 100, in their given order.
            _requests = requests.Take(MaxRequests).ToArray();
            _lastRefreshUtc = now;
        }
    }

    public void Upsert(string deviceRecordId, FleetAccessRequest request)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRecordId);
        ArgumentNullException.ThrowIfNull(request);
        lock (_lock)
        {
            if (!IsCurrent(deviceRecordId))
            {
                _deviceRecordId = deviceRecordId;
                _requests = [];
                // A list started by Upsert has no refresh time until Replace runs for the same
                // device.
                _lastRefreshUtc = null;
            }

            // The new request goes first and any entry with the same Id is removed, so updating B
            // in [A, B, C] gives [B, A, C], and a full list of 100 with a new Id loses its last
            // entry.
            _requests = new[] { request }.Concat(_requests.Where(r => !string.Equals(r.Id, request.Id, StringComparison.Ordinal)))
                                         .Take(MaxRequests)
                                         .ToArray();
        }
    }

    public IReadOnlyList<FleetAccessRequest> Snapshot(string deviceRecordId)
    {
        lock (_lock) return IsCurrent(deviceRecordId) ? _requests : [];
    }

    private bool IsCurrent(string deviceRecordId)
        => _deviceRecordId is not null && string.Equals(_deviceRecordId, deviceRecordId, StringComparison.Ordinal);
}
