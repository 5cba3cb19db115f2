namespace TorviRo.Common.Ipc;

/// <summary>Pushed by the service after it blocked an app (or closed a time's-up app).</summary>
public sealed record AppBlockedNotification
{
    public required string ExeName { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>What blocked it: the rule's origin (app rule, category, mode, "feed"...).</summary>
    public required string RuleOrigin { get; init; }

    public required DateTimeOffset BlockedAtUtc { get; init; }

    public string? Category { get; init; }

    /// <summary>True when the app was closed because its daily time limit ran out.</summary>
    public bool WasLimitExceeded { get; init; }
}
