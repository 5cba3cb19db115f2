using System;

namespace TorviRo.Common.Ipc;

/// <summary>
/// Response from the Core after evaluating an unlock PIN request.
/// </summary>
public sealed record UnlockPinResponse
{
    /// <summary>Gets a value indicating whether the unlock attempt succeeded.</summary>
    public required bool Success { get; init; }

    /// <summary>Gets the session token on success, or <see langword="null"/> on failure.</summary>
    public string? Token { get; init; }

    /// <summary>Gets the expiration time of the unlock session on success.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>Gets the number of attempts remaining before lockout, or <see langword="null"/> if locked out or succeeded.</summary>
    public int? RemainingAttempts { get; init; }

    /// <summary>Gets the time remaining before the lockout expires, or <see langword="null"/> if not locked out.</summary>
    public TimeSpan? LockoutRemaining { get; init; }
}
