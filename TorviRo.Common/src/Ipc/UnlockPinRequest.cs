namespace TorviRo.Common.Ipc;

/// <summary>
/// Request to open a parent session with the PIN. The string representation masks the PIN so it
/// does not leak into logs.
/// </summary>
public sealed record UnlockPinRequest
{
    public required string Pin { get; init; }

    public override string ToString() => "UnlockPinRequest { Pin = *** }";
}
