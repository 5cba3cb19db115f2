/*
 * Outcomes of one outbox push cycle and of one sync cycle. Their zero members are NotAttempted and
 * NotSignedIn, so a default value reads as one of those.
 */
namespace TorviRo.Common.Sync;

public enum PrivafenIdPushCycleOutcome
{
    NotAttempted = 0,
    NoPendingChanges,
    SkippedWriteRefused,
    Applied,
    PartiallyApplied,
    Conflict,
    Forbidden,
    Unauthorized,
    Unreachable,
    ServerError,
    SupervisionRevoked,
}

public enum PrivafenIdSyncCycleOutcome
{
    NotSignedIn = 0,
    Applied,
    NoSectionsToApply,
    Conflict,
    ApplyRejected,
    Unauthorized,
    Forbidden,
    DeviceNotFound,
    SupervisionRevoked,
    Unreachable,
    ServerError,
}
