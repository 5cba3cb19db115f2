using TorviRo.Common.Security;

namespace TorviRo.Common.Protection;

/// <summary>
/// Applies the shared authorize-uninstall <see cref="AuthorizeUninstallLockoutPolicy"/> outcomes
/// to the persistent PIN lockout store. <c>--uninstall</c> shares the SAME persisted state
/// via <see cref="Check"/>(store, now).
/// </summary>
public static class AuthorizeUninstallCliLockout
{
    /// <summary>
    /// Evaluate current authorize-uninstall lockout state against the persistent counter and
    /// persist the effective lockout when it differs from the stored one.
    /// </summary>
    public static AuthorizeUninstallLockoutStatus Check(IPinLockoutStore store, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(store);
        var state = store.LoadPinLockout();
        var status = AuthorizeUninstallLockoutPolicy.Evaluate(state.FailedAttempts, state.LockoutUntilUtc, nowUtc);
        // Writes only when a lockout applies and its end time differs from the stored one, so
        // repeated checks during the same lockout leave the store untouched.
        if (status.IsLockedOut
            && status.EffectiveLockoutUntilUtc != state.LockoutUntilUtc)
        {
            store.SavePinLockout(new PinLockoutState(status.EffectiveFailedAttempts, status.EffectiveLockoutUntilUtc));
        }
        return status;
    }

    /// <summary>
    /// Record one authorize-uninstall failure against the persistent store (SAME store the
    /// --uninstall path shares via <see cref="Check"/>).
    /// </summary>
    public static PinLockoutState RecordFailure(
        IPinLockoutStore store,
        AuthorizeUninstallLockoutStatus admitted,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(admitted);
        // Limits come from a newly constructed PinSessionOptions, not from caller settings.
        var options = new PinSessionOptions();
        // The new count builds on the admitted status rather than a fresh load, so any failure
        // saved between Check and this call is overwritten.
        var (failed, until) = AuthorizeUninstallLockoutPolicy.OnFailedAttempt(
            admitted.EffectiveFailedAttempts,
            nowUtc,
            options.MaxFailedAttempts,
            options.LockoutDuration);
        var state = new PinLockoutState(failed, until);
        store.SavePinLockout(state);
        return state;
    }

    /// <summary>Persist a successful authorization (clear failures + lockout) to reset.</summary>
    public static void RecordSuccess(IPinLockoutStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Zero failures with no end time is the cleared state.
        store.SavePinLockout(new PinLockoutState(0, null));
    }
}
