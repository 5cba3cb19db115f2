/*
 * One day's dashboard payload: time totals in seconds, counts, safe-internet state, per-app,
 * per-site, hourly and weekly lists, and per-target limits in minutes.
 */
using TorviRo.Common.SafeInternet;

namespace TorviRo.Common.Ipc;

public sealed record DashboardLimitResponse
{
    public required string Target { get; init; }
    public required bool IsCategory { get; init; }
    public required int LimitMinutes { get; init; }

    public required int UsedMinutes { get; init; }
    public required bool Exceeded { get; init; }

    /// <summary>
    /// Nullable, unlike the other limit fields, so a response may leave remaining minutes unset.
    /// </summary>
    public int? RemainingMinutes { get; init; }
}

public sealed record GetDashboardResponse
{
    public required DateOnly Date { get; init; }

    public required bool IsToday { get; init; }

    public required bool WithinRetentionWindow { get; init; }

    public required int ScreenTimeSeconds { get; init; }

    public required int ProductiveSeconds { get; init; }

    public required int BlockedAttemptsToday { get; init; }

    public required int LimitsReachedCount { get; init; }

    public required SafeInternetState SafeInternetState { get; init; }

    public required IReadOnlyList<DashboardAppUsageResponse> AppUsage { get; init; }

    public required IReadOnlyList<DashboardWebsiteActivityResponse> WebsiteActivity { get; init; }

    /// <summary>
    /// Plain integers; the record fixes neither length nor unit of the histogram.
    /// </summary>
    public required IReadOnlyList<int> HourlyHistogram { get; init; }

    public required IReadOnlyList<DashboardLimitResponse> Limits { get; init; }

    public required IReadOnlyList<DashboardDailyScreenTimeResponse> WeeklyScreenTime { get; init; }

    /// <summary>
    /// A required flag of its own, so callers need not infer emptiness from the lists.
    /// </summary>
    public required bool HasAnyData { get; init; }
}
