namespace TorviRo.Common.Security;

/// <summary>
/// The PIN's wrong-answer counter and lockout deadline.
/// </summary>
public sealed record PinLockoutState(int FailedAttempts, DateTimeOffset? LockoutUntilUtc);
