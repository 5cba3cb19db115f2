namespace TorviRo.Common.Ipc;

/// <summary>One bucket in the <see cref="GetUsageResponse"/>.</summary>
/// <param name="Target">Domain name or external app id.</param>
/// <param name="IsCategory">Whether <paramref name="Target"/> is a category id rather than a specific domain/app.</param>
/// <param name="DisplayName">Friendly name (or <c>null</c> if unknown).</param>
/// <param name="LimitMinutesToday">The configured limit today, or <c>null</c> if no limit.</param>
/// <param name="UsedMinutes">Minutes already used today.</param>
/// <param name="RemainingMinutes"><c>LimitMinutesToday - UsedMinutes</c>, or <c>null</c> if no limit.</param>
/// <param name="Exceeded"><c>true</c> if <see cref="LimitMinutesToday"/> is set and <see cref="UsedMinutes"/> &gt;= it.</param>
/// <param name="ExtensionActive">Whether an extension is currently active.</param>
public sealed record UsageEntryResponse
{
    /// <summary>Gets the target bucket identifier, such as a website domain or external app id.</summary>
    public required string Target { get; init; }

    /// <summary>Gets whether the target identifies a category bucket.</summary>
    public required bool IsCategory { get; init; }

    /// <summary>Gets the display name when known.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Gets the configured daily limit in minutes when an enabled limit exists.</summary>
    public int? LimitMinutesToday { get; init; }

    /// <summary>Gets the whole minutes already counted for the caller's local day.</summary>
    public required int UsedMinutes { get; init; }

    /// <summary>Gets the whole minutes left when a limit exists.</summary>
    public int? RemainingMinutes { get; init; }

    /// <summary>Gets whether accumulated usage has met or exceeded the configured limit.</summary>
    public required bool Exceeded { get; init; }

    /// <summary>Gets whether a limit extension is currently active.</summary>
    public required bool ExtensionActive { get; init; }
}

/// <summary>
/// Response to <see cref="IpcMethods.GetUsage"/>.
/// </summary>
/// <param name="Buckets">Per-target rows for the caller's current day.</param>
public sealed record GetUsageResponse
{
    /// <summary>Gets today's usage and effective limit rows for the caller.</summary>
    public required IReadOnlyList<UsageEntryResponse> Buckets { get; init; }
}
