namespace TorviRo.Common.Ipc;

/// <summary>
/// Response confirming whether the controlled session was locked.
/// </summary>
public sealed record LockSessionResponse
{
    /// <summary>Gets a value indicating whether the session was successfully locked (or was already not in a controlled window).</summary>
    public required bool Success { get; init; }
}
