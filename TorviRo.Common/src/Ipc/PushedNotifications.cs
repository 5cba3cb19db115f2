namespace TorviRo.Common.Ipc;

/// <summary>Pushed when an app on the mindful-pause list is opened: the child waits, then answers.</summary>
public sealed record PauseRequestedNotification
{
    public required string PauseId { get; init; }

    public required string ExeName { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>True when today's opens are used up; only closing remains.</summary>
    public bool LimitReached { get; init; }

    public int DurationSeconds { get; init; }

    public int? DailyOpenLimit { get; init; }

    public int OpensToday { get; init; }

    /// <summary>The interactive session the pause is for; 0 when unknown.</summary>
    public int SessionId { get; init; }
}

/// <summary>The child's answer to a pause: <c>"continue"</c> or <c>"cancel"</c>.</summary>
public sealed record AnswerPauseRequest
{
    public required string PauseId { get; init; }

    public required string Answer { get; init; }
}

/// <summary>Status is "Ok", "TooEarly", "LimitReached" or "WrongSession".</summary>
public sealed record AnswerPauseResponse
{
    public required string Status { get; init; }
}

/// <summary>Pushed when a browser was closed because the extension is missing from it.</summary>
public sealed record BrowserClosedNotification
{
    public required string DisplayName { get; init; }
}

/// <summary>Pushed when a time limit is about to run out.</summary>
public sealed record LimitWarningNotification
{
    /// <summary>Domain, app id or category id.</summary>
    public required string Target { get; init; }

    public bool IsCategory { get; init; }

    public required int RemainingMinutes { get; init; }

    public required string DisplayName { get; init; }
}

/// <summary>Pushed when a short-form video feed was blocked.</summary>
public sealed record ShortFormFeedBlockedNotification
{
    public required string PlatformId { get; init; }
}
