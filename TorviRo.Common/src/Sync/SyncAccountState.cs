using TorviRo.Common.PrivafenId;

namespace TorviRo.Common.Sync;

/// <summary>
/// What the Settings page knows of the Privafen ID account: the badge status and the last
/// sync cycle's figures, as the service reported them.
/// </summary>
public sealed record SyncAccountState
{
    public required SyncAccountStatus Status { get; init; }

    public PrivafenIdDeviceMode? Mode { get; init; }

    public string? DisplayName { get; init; }

    public string? DeviceName { get; init; }

    public string? OrganizationName { get; init; }

    public DateTimeOffset? LastSyncUtc { get; init; }

    public DateTimeOffset? DelegatedWritesUntilUtc { get; init; }

    public PrivafenIdWriteCapability WriteCapability { get; init; }

    public bool LastCycleFailed { get; init; }

    public int PendingOutboxCount { get; init; }

    public IReadOnlyList<string> Diagnostics { get; init; } = [];

    /// <summary>The last receive cycle's <see cref="PrivafenIdSyncCycleOutcome"/> name.</summary>
    public string? LastCycleOutcome { get; init; }

    /// <summary>The last send cycle's <see cref="PrivafenIdPushCycleOutcome"/> name.</summary>
    public string? LastPushOutcome { get; init; }

    public string? ErrorMessage { get; init; }

    public static SyncAccountState NotSignedIn() => new() { Status = SyncAccountStatus.NotSignedIn };
}

/// <summary>Derives the account badge from the last sync cycle.</summary>
public static class PrivafenIdSyncStateMapper
{
    /// <summary>
    /// A cycle that did not fail reads as signed in; a failed one maps its outcome name to the
    /// problem it tells of.
    /// </summary>
    public static SyncAccountStatus DeriveStatus(bool lastCycleFailed, string? lastCycleOutcome, DateTimeOffset? lastSyncUtc)
    {
        if (!lastCycleFailed)
        {
            return SyncAccountStatus.SignedIn;
        }

        return lastCycleOutcome switch
        {
            nameof(PrivafenIdSyncCycleOutcome.Unreachable) => SyncAccountStatus.Offline,
            nameof(PrivafenIdSyncCycleOutcome.DeviceNotFound) => SyncAccountStatus.Unbound,
            nameof(PrivafenIdSyncCycleOutcome.SupervisionRevoked) => SyncAccountStatus.SupervisionRevoked,
            _ => SyncAccountStatus.Error,
        };
    }
}

/// <summary>How often the service polls Privafen ID, and how it backs off after failures.</summary>
public static class PrivafenIdPollingSchedule
{
    public static readonly TimeSpan BaseInterval = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan MaxJitter = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    /// <summary>
    /// The wait after <paramref name="consecutiveFailures"/> failures in a row: the base interval
    /// doubled per failure after the first, capped at <see cref="MaxBackoff"/>, plus jitter.
    /// </summary>
    public static TimeSpan NextBackoff(int consecutiveFailures, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        int doublings = Math.Clamp(consecutiveFailures - 1, 0, 16);
        double ticks = Math.Min(BaseInterval.Ticks * Math.Pow(2, doublings), MaxBackoff.Ticks);
        return TimeSpan.FromTicks((long)ticks) + Jitter(random);
    }

    /// <summary>The server's Retry-After when it sent one, else <see cref="NextBackoff"/>.</summary>
    public static TimeSpan NextRetry(int consecutiveFailures, TimeSpan? retryAfter, Random random)
        => retryAfter is { } wait && wait > TimeSpan.Zero
            ? (wait < MaxBackoff ? wait : MaxBackoff)
            : NextBackoff(consecutiveFailures, random);

    private static TimeSpan Jitter(Random random) => TimeSpan.FromTicks((long)(random.NextDouble() * MaxJitter.Ticks));
}
