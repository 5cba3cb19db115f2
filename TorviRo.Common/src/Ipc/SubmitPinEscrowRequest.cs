namespace TorviRo.Common.Ipc;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Request sent by the parent UI to provide the PIN to the service
/// for escrow.
///
/// Security: The string representation masks the PIN so it does not
/// leak into logs.
/// </summary>
public sealed record SubmitPinEscrowRequest
{
    /// <summary>
    /// The PIN to escrow-encrypt.
    /// </summary>
    public required string Pin { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would print Pin; properties added later
    /// won't appear here either.
    /// </summary>
    public override string ToString() => "SubmitPinEscrowRequest { Pin = *** }";
}
