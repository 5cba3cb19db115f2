namespace TorviRo.Common.Ipc;

/// <summary>
/// Request to immediately lock a controlled admin session.
/// </summary>
public sealed record LockSessionRequest
{
    /// <summary>Gets the unlock token identifying the session to lock.</summary>
    public required string SessionToken { get; init; }
}
