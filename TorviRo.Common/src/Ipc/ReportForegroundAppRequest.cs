namespace TorviRo.Common.Ipc;

/// <summary>
/// Sent by <c>ForegroundAppReporter</c> while an app is in the foreground. The same request
/// reports three kinds of activity:
/// <list type="bullet">
/// <item><description>
/// The foreground app — what the child is actively looking at.
/// </description></item>
/// <item><description>
/// Playing media — audio sessions active on the machine, which catch players that no window
/// sensor can see.
/// </description></item>
/// <item><description>
/// <c>IdleMilliseconds</c> — how long the child has been away from the keyboard and mouse.
/// </description></item>
/// </list>
/// <para>
/// Optional fields may be omitted by older reporters, so the contract stays backward-compatible.
/// </para>
/// </summary>
public sealed record ReportForegroundAppRequest
{
    /// <summary>
    /// The process the daemon would act on for this window. <c>0</c> when the reporter couldn't
    /// pin the PID.</summary>
    public required int KillProcessId { get; init; }

    /// <summary>The foreground top-level window (<c>HWND</c> as a pointer-sized integer, 0 if none).</summary>
    public required long WindowHandle { get; init; }

    /// <summary>The executable name of the foreground process.</summary>
    public required string ExeName { get; init; }

    /// <summary>Resolved on-disk path, when available.</summary>
    public string? FullPath { get; init; }
    /// <summary>Application User Model ID, when available.</summary>
    public string? Aumid { get; init; }
    /// <summary>The window's title bar text.</summary>
    public string? WindowTitle { get; init; }

    /// <summary>Whole milliseconds with no keyboard or mouse input from the child.
    /// <c>null</c> when the reporter could not measure it.</summary>
    public long? IdleMilliseconds { get; init; }

    /// <summary>Whether an audio session anywhere on the device is actively playing. Only the
    /// process ids of playing processes are sent (see <see cref="AudibleProcessIds"/>).</summary>
    public bool MediaIsPlaying { get; init; }

    /// <summary>Pids of every process with an audio session currently live on the device,
    /// regardless of whether a foreground window or a browser tab is involved.</summary>
    public IReadOnlyList<int>? AudibleProcessIds { get; init; }
}

/// <summary>Response to <see cref="ReportForegroundAppRequest"/>.</summary>
public sealed record ReportForegroundAppResponse
{
    /// <summary>
    /// Required, so every reply to a foreground report carries a status. Because it is a plain
    /// string, this contract does not fix the set of possible values. Callers must agree on them
    /// elsewhere.
    /// </summary>
    public required string Status { get; init; }
}
