using TorviRo.Common.Security;

namespace TorviRo.Common.Protection;

/// <summary>Where the authorize-uninstall PIN counter stands once an expired lockout is cleared.</summary>
public sealed record AuthorizeUninstallLockoutStatus
{
    public required AuthorizeUninstallLockoutOutcome Outcome { get; init; }

    public required int EffectiveFailedAttempts { get; init; }

    public DateTimeOffset? EffectiveLockoutUntilUtc { get; init; }

    public bool IsLockedOut => Outcome == AuthorizeUninstallLockoutOutcome.LockedOut;
}

/// <summary>The shared rules of the authorize-uninstall PIN lockout.</summary>
public static class AuthorizeUninstallLockoutPolicy
{
    /// <summary>
    /// A lockout still in the future holds; one that has passed clears the counter. A counter at
    /// the limit with no deadline stored starts its lockout now.
    /// </summary>
    public static AuthorizeUninstallLockoutStatus Evaluate(int failedAttempts, DateTimeOffset? lockoutUntilUtc, DateTimeOffset nowUtc)
    {
        if (lockoutUntilUtc is { } until)
        {
            return until > nowUtc
                ? LockedOut(failedAttempts, until)
                : new() { Outcome = AuthorizeUninstallLockoutOutcome.NotLockedOut, EffectiveFailedAttempts = 0 };
        }

        var options = new PinSessionOptions();
        return failedAttempts >= options.MaxFailedAttempts
            ? LockedOut(failedAttempts, nowUtc + options.LockoutDuration)
            : new() { Outcome = AuthorizeUninstallLockoutOutcome.NotLockedOut, EffectiveFailedAttempts = Math.Max(0, failedAttempts) };
    }

    /// <summary>Counts one more failure; reaching the limit locks out for <paramref name="lockoutDuration"/>.</summary>
    public static (int FailedAttempts, DateTimeOffset? LockoutUntilUtc) OnFailedAttempt(
        int failedAttempts, DateTimeOffset nowUtc, int maxFailedAttempts, TimeSpan lockoutDuration)
    {
        int failed = Math.Max(0, failedAttempts) + 1;
        return failed >= maxFailedAttempts ? (failed, nowUtc + lockoutDuration) : (failed, null);
    }

    private static AuthorizeUninstallLockoutStatus LockedOut(int failed, DateTimeOffset until) => new()
    {
        Outcome = AuthorizeUninstallLockoutOutcome.LockedOut,
        EffectiveFailedAttempts = failed,
        EffectiveLockoutUntilUtc = until,
    };
}

/// <summary>Whether an uninstall may go ahead, and why.</summary>
public sealed record UninstallAuthorizationResult
{
    public required UninstallAuthorizationOutcome Outcome { get; init; }

    public required string Reason { get; init; }
}

/// <summary>The durable protection state the removal grace is computed from.</summary>
public sealed record ProtectionState
{
    public DateTimeOffset? RemovalNoticedAtUtc { get; init; }

    public DateTimeOffset? RemovalGraceExpiredUtc { get; init; }

    /// <summary>Device uptime counted since the removal was noticed.</summary>
    public double GraceUptimeSeconds { get; init; }

    public RemovalGraceMode RemovalGraceMode { get; init; }
}
