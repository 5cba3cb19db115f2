/*
 * Immutable reply describing recovery code status; object initializers must set both Status and
 * LastMode.
 */
namespace TorviRo.Common.Ipc;

public sealed record GetRecoveryCodeStatusResponse
{
    public required string Status { get; init; }

    public string? DeviceReference { get; init; }

    public bool HasUnusedCode { get; init; }

    public required string LastMode { get; init; }
}
