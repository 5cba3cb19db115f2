using System;

namespace TorviRo.UI.Services;

/// <summary>Outcome and user-facing message of a recovery action.</summary>
public sealed record RecoveryActionAnswer(
    RecoveryActionOutcome Outcome,
    string Message);

/// <summary>Outcome and user-facing message of a recovery redeem, with the optional lockout wait and
/// the parent-session token and its expiry.</summary>
public sealed record RecoveryRedeemAnswer(
    RecoveryRedeemOutcome Outcome,
    string Message,
    TimeSpan? LockoutRemaining = null,
    string? Token = null,
    DateTimeOffset? ExpiresAtUtc = null);

/// <summary>How a recovery action went.</summary>
public enum RecoveryActionOutcome
{
    Success,
    Failed,
    Unreachable,
}

/// <summary>How a recovery-code redeem went, following <c>RedeemRecoveryCodeResponse</c>'s statuses.</summary>
public enum RecoveryRedeemOutcome
{
    Success,
    InvalidCode,
    LockedOut,
    Unreachable,
}
