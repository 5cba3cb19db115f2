using System;

namespace TorviRo.Common.Ipc;

/// <summary>
/// Snapshot of the removal grace state, used by the tray to render it.
///
/// State is always set. Mode and the timestamps are optional and
/// may be null.
/// </summary>
public sealed record GetRemovalGraceStatusResponse
{
    /// <summary>
    /// Because it is required, every object initializer must set State, or the code will not
    /// compile.
    /// </summary>
    public required string State { get; init; }

    public string? Mode { get; init; }

    public DateTimeOffset? NoticedAtUtc { get; init; }

    public DateTimeOffset? EndsNotBeforeUtc { get; init; }

    public DateTimeOffset? StoodDownSinceUtc { get; init; }
}
