using System.Diagnostics.CodeAnalysis;

namespace TorviRo.Common.Ipc;

/// <summary>
/// A diagnostics request for the agent.
/// </summary>
public sealed record DiagnosticsNotification
{
    /// <summary>Whether the diagnostics include log files.</summary>
    public required bool IncludesLogs { get; init; }

    /// <summary>
    /// The moment the diagnostics were asked for, as a DateTimeOffset.
    /// </summary>
    public required DateTimeOffset RequestedAtUtc { get; init; }
}
