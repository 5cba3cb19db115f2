/*
 * Request and response records for redeeming a recovery code, returning status, success, an
 * optional token with expiry, and attempt or lockout details.
 */
namespace TorviRo.Common.Ipc;

public sealed record RedeemRecoveryCodeRequest
{
    public required string Code { get; init; }

    /// <summary>
    /// Replaces the record's default ToString, which would print Code, so logging the request shows
    /// only asterisks.
    /// </summary>
    public override string ToString() => "RedeemRecoveryCodeRequest { Code = *** }";
}

public sealed record RedeemRecoveryCodeResponse
{
    public required string Status { get; init; }
    public required bool Success { get; init; }
    public string? Token { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public int? RemainingAttempts { get; init; }
    public TimeSpan? LockoutRemaining { get; init; }
}
