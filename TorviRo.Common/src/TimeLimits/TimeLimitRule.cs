namespace TorviRo.Common.TimeLimits;

/// <summary>A daily time allowance for an app, a category or a website.</summary>
public sealed record TimeLimitRule
{
    /// <summary>An exe name, a category id, or a website encoded by <see cref="WebsiteLimitTarget"/>.</summary>
    public required string Target { get; init; }

    public required bool IsCategory { get; init; }

    public required int DailyMinutes { get; init; }

    /// <summary>The days the limit applies; empty means every day.</summary>
    public DayOfWeek[] Days { get; init; } = [];
}

/// <summary>
/// Encodes a website domain as a time-limit target. The prefix holds a ':', which no exe
/// file name and no category id can, so the targets never collide.
/// </summary>
public static class WebsiteLimitTarget
{
    public const string Prefix = "web:";

    public static string Encode(string domain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        return Prefix + domain.Trim().ToLowerInvariant();
    }

    /// <summary>The domain of an encoded target, or null for any other target.</summary>
    public static string? TryDecode(string? target)
        => target is not null && target.StartsWith(Prefix, StringComparison.Ordinal) && target.Length > Prefix.Length
            ? target[Prefix.Length..]
            : null;
}
