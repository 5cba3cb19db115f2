/*
 * Tests the uninstall guard in three parts. The first is a decision over config readability, PIN
 * backup, PIN setup, arming, uninstall token status and whether removal grace has stood down. The
 * second is a CLI PIN lockout that counts failures in a store and locks for five minutes after
 * five of them. The third is removal grace, which ends only when both accumulated uptime and
 * wall-clock time have passed, and then stands down.
 */
using TorviRo.Common.Audit;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Protection;
using TorviRo.Common.Security;

namespace TorviRo.Common.Tests;

public sealed class UninstallProtectionTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Columns are: config readable, PIN backup present, PIN configured, armed, token status, grace
    /// stood down, allowed. With a readable config, a deny needs a PIN, arming and an expired token
    /// with grace still running; a stood-down grace allows even a tampered token. With an
    /// unreadable config, a PIN backup alone denies, while a valid token or a stood-down grace
    /// allows.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, true, null, false, true)]                           // never onboarded
    [InlineData(false, true, true, true, UninstallTokenStatus.Valid, false, true)]
    [InlineData(false, true, true, true, UninstallTokenStatus.Expired, true, true)]
    [InlineData(false, true, false, false, null, false, false)]                          // pin.backup: armed
    [InlineData(true, false, false, true, null, false, true)]                            // no PIN
    [InlineData(true, false, true, false, null, false, true)]                            // not armed
    [InlineData(true, false, true, true, UninstallTokenStatus.Valid, false, true)]
    [InlineData(true, false, true, true, UninstallTokenStatus.Tampered, true, true)]     // grace stood down
    [InlineData(true, false, true, true, UninstallTokenStatus.Expired, false, false)]
    public void Uninstall_is_allowed_only_when_nothing_guards_it(
        bool configReadable, bool pinBackup, bool pinConfigured, bool armed, UninstallTokenStatus? token, bool stoodDown, bool allowed)
    {
        var result = UninstallAuthorizationDecision.Evaluate(configReadable, pinBackup, pinConfigured, armed, token, stoodDown ? T0 : null);

        Assert.Equal(allowed ? UninstallAuthorizationOutcome.Allow : UninstallAuthorizationOutcome.Deny, result.Outcome);
        // Every outcome, allow or deny, carries a non-blank reason.
        Assert.False(string.IsNullOrWhiteSpace(result.Reason));
    }

    [Fact]
    public void Cli_locks_out_after_five_wrong_pins_and_clears_after_the_lockout()
    {
        var store = new MemoryLockoutStore();
        // Five failed attempts, each admitted first; the fifth failure sets a deadline five
        // minutes after it.
        for (int i = 0; i < 5; i++)
        {
            var admitted = AuthorizeUninstallCliLockout.Check(store, T0);
            Assert.False(admitted.IsLockedOut);
            AuthorizeUninstallCliLockout.RecordFailure(store, admitted, T0);
        }

        Assert.Equal(new PinLockoutState(5, T0.AddMinutes(5)), store.State);
        // One minute short of the deadline the lockout still holds and reports that deadline.
        var locked = AuthorizeUninstallCliLockout.Check(store, T0.AddMinutes(4));
        Assert.Equal((true, T0.AddMinutes(5)), (locked.IsLockedOut, locked.EffectiveLockoutUntilUtc));

        // At the deadline itself the lockout is over and the effective count reads 0, so the next
        // failure records 1 with no deadline rather than 6.
        var after = AuthorizeUninstallCliLockout.Check(store, T0.AddMinutes(5));
        Assert.Equal((false, 0), (after.IsLockedOut, after.EffectiveFailedAttempts));
        Assert.Equal(new PinLockoutState(1, null), AuthorizeUninstallCliLockout.RecordFailure(store, after, T0.AddMinutes(5)));

        // Success resets both the stored count and the deadline.
        AuthorizeUninstallCliLockout.RecordSuccess(store);
        Assert.Equal(new PinLockoutState(0, null), store.State);
    }

    [Fact]
    public void Lockout_policy_starts_a_missing_deadline_now_and_counts_from_zero()
    {
        // A counter at the limit without a deadline (e.g. written by an older run) locks out from now, persisted.
        var store = new MemoryLockoutStore { State = new PinLockoutState(7, null) };
        var status = AuthorizeUninstallCliLockout.Check(store, T0);
        Assert.True(status.IsLockedOut);
        Assert.Equal(new PinLockoutState(7, T0.AddMinutes(5)), store.State);

        // A negative stored count is treated as 0, so a failure from -3 records 1. Limit and
        // duration are parameters: reaching limit 3 from 2 sets a deadline one hour on.
        Assert.Equal(0, AuthorizeUninstallLockoutPolicy.Evaluate(-3, null, T0).EffectiveFailedAttempts);
        Assert.Equal((1, (DateTimeOffset?)null), AuthorizeUninstallLockoutPolicy.OnFailedAttempt(-3, T0, 5, TimeSpan.FromMinutes(5)));
        Assert.Equal((3, T0.AddHours(1)), AuthorizeUninstallLockoutPolicy.OnFailedAttempt(2, T0, 3, TimeSpan.FromHours(1)));
    }

    [Fact]
    public void Removal_grace_needs_both_uptime_and_wall_clock_then_stands_down()
    {
        var options = RemovalGraceOptions.Production;
        // Grace is running once removal has been noticed and has not been stood down; a shared
        // device gets the family mode.
        var state = new ProtectionState { RemovalNoticedAtUtc = T0, RemovalGraceMode = RemovalGrace.ModeOf(PrivafenIdDeviceMode.Shared) };
        Assert.True(RemovalGrace.IsRunning(state));

        // A day on, one hour of uptime: the end is set by the uptime still owed.
        var view = RemovalGrace.Describe(state with { GraceUptimeSeconds = 3600 }, T0.AddDays(1), options);
        Assert.Equal((RemovalGracePhase.Running, RemovalGraceMode.Family), (view.Phase, view.Mode));
        // Seven days of uptime are owed and one hour has accrued. With the clock at T0 plus 1 day,
        // the end is that time plus 6 days 23 hours, which is T0 plus 8 days less an hour.
        Assert.Equal(T0.AddDays(8).AddHours(-1), view.EndsNotBeforeUtc);

        var fullUptime = state with { GraceUptimeSeconds = TimeSpan.FromDays(7).TotalSeconds };
        Assert.False(RemovalGrace.HasElapsed(fullUptime, T0.AddDays(6), options));           // clock floor not reached
        Assert.False(RemovalGrace.HasElapsed(state, T0.AddDays(30), options));               // clock jumped, no uptime
        Assert.True(RemovalGrace.HasElapsed(fullUptime, T0.AddDays(7), options));

        // Setting the expiry time stops the grace and moves the phase to StoodDown, while a state
        // with nothing noticed reports None. The decision takes that same time as its last
        // argument and then allows even with a backup, a PIN, arming and no token.
        var stoodDown = fullUptime with { RemovalGraceExpiredUtc = T0.AddDays(7) };
        Assert.False(RemovalGrace.IsRunning(stoodDown));
        Assert.Equal(RemovalGracePhase.StoodDown, RemovalGrace.Describe(stoodDown, T0.AddDays(8), options).Phase);
        Assert.Equal(RemovalGracePhase.None, RemovalGrace.Describe(new ProtectionState(), T0, options).Phase);
        Assert.Equal(UninstallAuthorizationOutcome.Allow,
            UninstallAuthorizationDecision.Evaluate(true, true, true, true, null, stoodDown.RemovalGraceExpiredUtc).Outcome);
    }

    [Fact]
    public void Removal_grace_rules_for_steps_modes_and_rescue()
    {
        var options = RemovalGraceOptions.Production;
        // BoundedStep clamps one uptime increment: a negative step becomes zero, small steps pass
        // through, and anything over options.UptimeStep is cut to it.
        Assert.Equal(TimeSpan.Zero, RemovalGrace.BoundedStep(TimeSpan.FromSeconds(-5), options));
        Assert.Equal(TimeSpan.FromSeconds(20), RemovalGrace.BoundedStep(TimeSpan.FromSeconds(20), options));
        Assert.Equal(options.UptimeStep, RemovalGrace.BoundedStep(TimeSpan.FromHours(3), options));
        Assert.Equal(RemovalGraceMode.Fleet, RemovalGrace.ModeOf(PrivafenIdDeviceMode.Fleet));

        // Rescue needs all three conditions: the first flag true, the second false, and an audit
        // entry with the refresh-failed event type shown and detail DeviceRemoved. Changing either
        // flag or either field disqualifies it.
        var removed = new AuditEntry { EventType = "privafen_id_refresh_failed", Detail = "DeviceRemoved" };
        Assert.True(RemovalGrace.QualifiesForRescue(true, false, removed));
        Assert.False(RemovalGrace.QualifiesForRescue(true, true, removed));
        Assert.False(RemovalGrace.QualifiesForRescue(false, false, removed));
        Assert.False(RemovalGrace.QualifiesForRescue(true, false, removed with { Detail = "Timeout" }));
        Assert.False(RemovalGrace.QualifiesForRescue(true, false, removed with { EventType = "privafen_id_signed_out" }));
    }

    /// <summary>
    /// Holds the lockout state in memory so tests can seed it and read back what was saved.
    /// </summary>
    private sealed class MemoryLockoutStore : IPinLockoutStore
    {
        public PinLockoutState State { get; set; } = new(0, null);

        public PinLockoutState LoadPinLockout() => State;

        public void SavePinLockout(PinLockoutState state) => State = state;
    }
}
