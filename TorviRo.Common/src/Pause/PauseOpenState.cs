namespace TorviRo.Common.Pause;

/// <summary>The persisted pause state: how often each paused program was opened on the day.</summary>
public sealed record PauseOpenState
{
    public DateOnly? Day { get; init; }

    public Dictionary<string, int> OpensToday { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
