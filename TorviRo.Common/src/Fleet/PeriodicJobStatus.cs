/*
 * Per-job snapshot of run counts and last and next run times.
 */
namespace TorviRo.Common.Fleet;

public sealed record PeriodicJobStatus(
    string Name,
    int RunCount,
    int FailureCount,
    DateTimeOffset? LastRunUtc,
    DateTimeOffset? NextDueUtc);
