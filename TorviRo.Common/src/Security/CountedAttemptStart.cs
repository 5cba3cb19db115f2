namespace TorviRo.Common.Security;

/// <summary>
/// The result of starting a counted parent-PIN attempt: either a granted
/// <see cref="CountedAttempt" /> or the account's lockout state.
/// </summary>
public sealed record CountedAttemptStart
{
    /// <summary>
    /// The granted attempt when the account was not already locked out; otherwise
    /// <c>null</c>.
    /// </summary>
    public CountedAttempt? Attempt { get; init; }

    /// <summary>
    /// The account's state when the account <em>was</em> already locked out.
    /// <c>null</c> when an attempt was granted.
    /// </summary>
    public PinUnlockResult? LockedOut { get; init; }
}
