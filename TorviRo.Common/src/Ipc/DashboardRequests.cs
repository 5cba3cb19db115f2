namespace TorviRo.Common.Ipc;

/// <summary>
/// Request to <see cref="IpcMethods.GetDashboard"/>.
/// </summary>
/// <param name="LocalDate">Local user date for the dashboard totals.</param>
public sealed record GetDashboardRequest
{
    /// <summary>Gets the local date whose dashboard totals should be returned.</summary>
    public required DateOnly LocalDate { get; init; }
}

/// <summary>
/// One row in <see cref="GetDashboardResponse"/>.
/// </summary>
/// <param name="Target">External application id or browsing activity target.</param>
/// <param name="DisplayName">Friendly name (or the target, if unmapped).</param>
/// <param name="Seconds">Total seconds of screen-active time for this target on the requested date.</param>
/// <param name="HasLimit"><c>true</c> if a daily limit is configured; <paramref name="LimitExceeded"/> tells whether it has been exceeded.</param>
/// <param name="LimitExceeded"><c>true</c> if <paramref name="Seconds"/> has reached the configured limit.</param>
/// <param name="BlockedAttemptCount">Number of blocked attempts recorded for this target on this day.</param>
/// <param name="Category">Human-friendly category label (Browsing, App, ...).</param>
public sealed record DashboardAppUsageResponse
{
    /// <summary>Gets the external application id or browsing target for this activity row.</summary>
    public required string Target { get; init; }

    /// <summary>Gets the friendly label to display for the activity target.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Gets the total active usage seconds recorded for the requested local date.</summary>
    public required int Seconds { get; init; }

    /// <summary>Gets whether this target has an enabled usage limit.</summary>
    public required bool HasLimit { get; init; }

    /// <summary>Gets whether the recorded usage has met or crossed the configured limit.</summary>
    public required bool LimitExceeded { get; init; }

    /// <summary>Gets the number of times access attempts were blocked for this target on the requested date.</summary>
    public required int BlockedAttemptCount { get; init; }

    /// <summary>Gets the service category label for the activity row.</summary>
    public string? Category { get; init; }
}

/// <summary>
/// One row in the website-activity aggregate of the dashboard response.
/// </summary>
/// <param name="Domain">Registrable domain (e.g. <c>"example.com"</c>).</param>
/// <param name="BlockedCount">Total number of blocks recorded for this domain on this day.</param>
/// <param name="Seconds">Browser-active seconds recorded for this domain on the day.</param>
public sealed record DashboardWebsiteActivityResponse
{
    /// <summary>Gets the registrable domain for the browsing activity row.</summary>
    public required string Domain { get; init; }

    /// <summary>Gets the number of blocked access attempts for this domain on the requested date.</summary>
    public required int BlockedCount { get; init; }

    /// <summary>Gets the active browsing seconds recorded for this domain on the requested date.</summary>
    public int Seconds { get; init; }
}

/// <summary>
/// Total monitored screen time for one local date in <see cref="GetDashboardResponse.DailyScreenTime"/>.
/// </summary>
/// <param name="Date">Local date from the device user's timezone.</param>
/// <param name="Seconds">Seconds with an active session on the device.</param>
public sealed record DashboardDailyScreenTimeResponse
{
    /// <summary>Gets the local user date for this screen-time total.</summary>
    public required DateOnly Date { get; init; }

    /// <summary>Gets the total monitored active screen seconds for that local date.</summary>
    public required int Seconds { get; init; }
}
