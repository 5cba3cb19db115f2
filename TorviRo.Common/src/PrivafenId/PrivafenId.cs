/*
 * Immutable result records for PIN escrow and recovery-code GraphQL calls, each pairing a required
 * outcome with an optional payload, a server message and, for recovery codes, an error code.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace TorviRo.Common.PrivafenId;

public sealed record PinEscrowResult
{
  /// <summary>
  /// Because Outcome is required, every object initializer must set it, while Pending and
  /// ServerMessage stay null unless given.
  /// </summary>
  public required PrivafenIdGraphQlOutcome Outcome { get; init; }
  public PendingPinReset? Pending { get; init; }

  public string? ServerMessage { get; init; }
}

/// <summary>
/// PendingSetVersion is nullable, unlike ShownSetVersion.
/// </summary>
public sealed record DeviceRecoveryCodesState(
    int ShownSetVersion,
    int? PendingSetVersion,
    int UnusedCount,
    bool RegenerateRequested);

public sealed record RecoveryCodesStateResult
{
  public required PrivafenIdGraphQlOutcome Outcome { get; init; }
  public DeviceRecoveryCodesState? State { get; init; }
  public string? ServerMessage { get; init; }
  public string? ErrorCode { get; init; }
}

public sealed record RecoveryCodesMutationResult
{
  public required PrivafenIdGraphQlOutcome Outcome { get; init; }
  public bool Accepted { get; init; }
  public string? ServerMessage { get; init; }
  public string? ErrorCode { get; init; }
}
