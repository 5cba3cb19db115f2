using System;
using System.Collections.Generic;
using TorviRo.Common.Audit;
using TorviRo.Common.PrivafenId;

namespace TorviRo.Common.Protection;

/// <summary>
/// The removal grace. It elapses only after the device has been ON for the
/// full grace length after removal was noticed, and only once that same
/// length of wall-clock time has also passed since the notice.
///
/// <para>
/// THIS TYPE IS PURE: the maths is a static arithmetic core over an explicit
/// <see cref="ProtectionState"/>; <c>nowUtc</c> is just a parameter. The
/// uptime that feeds <see cref="ProtectionState.GraceUptimeSeconds"/> is
/// sampled elsewhere.
/// </para>
/// </summary>
public static class RemovalGrace
{
    /// <summary>True iff the grace is genuinely running. NOTICED but not
    /// already ELAPSED.</summary>
    public static bool IsRunning(ProtectionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A running grace has a notice stamp and no expiry stamp.
        return state.RemovalNoticedAtUtc is not null && state.RemovalGraceExpiredUtc is null;
    }

    /// <summary>TRUE iff the grace has genuinely ELAPSED: it is running, a
    /// wall-clock FLOOR has passed, AND the device has actually accumulated the
    /// full <see cref="RemovalGraceOptions.GraceLength"/> of uptime.
    ///
    /// <para>
    /// Requiring BOTH means a forced clock jump yields no uptime and seeded
    /// uptime yields no floor.
    /// </para></summary>
    public static bool HasElapsed(ProtectionState state, DateTimeOffset nowUtc, RemovalGraceOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        // The && short-circuits, so the null-forgiving read of the notice stamp happens only after
        // IsRunning has confirmed it. Once the expiry stamp is set, this always returns false.
        return IsRunning(state)
            && nowUtc >= state.RemovalNoticedAtUtc!.Value + options.GraceLength
            && TimeSpan.FromSeconds(state.GraceUptimeSeconds) >= options.GraceLength;
    }

    /// <summary>The bounded uptime INCREMENT for a measured forward step: the
    /// measured value clamped into <c>[0, UptimeStep]</c>.
    ///
    /// <para>
    /// Capping the increment keeps the SIGNAL CONSERVATIVE — the grace can
    /// only take LONGER to elapse, never shorter.
    /// </para></summary>
    public static TimeSpan BoundedStep(TimeSpan measured, RemovalGraceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A zero or negative step, such as a clock moving backwards, adds no uptime.
        if (measured <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }
        // For example, with a 5-minute UptimeStep a measured 20-minute gap adds only 5 minutes.
        return measured <= options.UptimeStep ? measured : options.UptimeStep;
    }

    /// <summary>The MODE STAMP to persist at notice: <see cref="RemovalGraceMode.Fleet"/>
    /// when the session was a fleet sub-device, otherwise
    /// <see cref="RemovalGraceMode.Family"/>.</summary>
    public static RemovalGraceMode ModeOf(PrivafenIdDeviceMode sessionMode)
        => sessionMode is PrivafenIdDeviceMode.Fleet ? RemovalGraceMode.Fleet : RemovalGraceMode.Family;

    /// <summary>The rescue-eligibility conditions: onboarding is completed,
    /// there is no session, and <paramref name="latestSessionEvent"/> is a
    /// refresh failure whose detail is an invalid code or a removed device.</summary>
    public static bool QualifiesForRescue(
        bool onboardingCompleted,
        bool sessionPresent,
        AuditEntry? latestSessionEvent)
    {
        // A null latestSessionEvent fails the property pattern before Detail is read. The `or`
        // joins both strings as alternatives for Detail.
        return onboardingCompleted
            && !sessionPresent
            && latestSessionEvent is { EventType: "privafen_id_refresh_failed" }
            && latestSessionEvent.Detail is "InvalidCode"
                or "DeviceRemoved";
    }

    /// <summary>The audit event TYPES that count as rescue events.</summary>
    public static IReadOnlyList<string> RescueEventTypes { get; } =
        [
            "privafen_id_paired",
            "privafen_id_fleet_joined",
            "privafen_id_signed_out",
            "privafen_id_refresh_failed",
            "privafen_id_sign_out_not_a_removal",
            "removal_grace_rescued",
        ];

    /// <summary>Everything the panel needs to render the grace, as a PURE read
    /// of the durable state. <paramref name="nowUtc"/> is only used to clamp the
    /// remaining uptime at zero once the grace is overdue.</summary>
    public static RemovalGraceView Describe(ProtectionState state, DateTimeOffset nowUtc, RemovalGraceOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        // Expiry is checked before notice, so a state carrying both stamps renders as StoodDown.
        if (state.RemovalGraceExpiredUtc is { } expired)
        {
            return new RemovalGraceView
            {
                Phase = RemovalGracePhase.StoodDown,
                Mode = state.RemovalGraceMode,
                StoodDownSinceUtc = expired,
            };
        }

        if (state.RemovalNoticedAtUtc is not { } noticed)
        {
            return RemovalGraceView.None;
        }

        // This goes negative when uptime has passed GraceLength; the next lines clamp it.
        var remaining = options.GraceLength - TimeSpan.FromSeconds(state.GraceUptimeSeconds);
        var endsWallClock = noticed + options.GraceLength;
        var endsNotBefore = endsWallClock;
        // Worked example: with a 24h GraceLength, 10h of uptime and notice 30h ago, the wall-clock
        // floor passed 6h ago, so the grace ends at now + 14h. Overdue uptime is clamped to zero,
        // so the end is never before now.
        var candidate = nowUtc + (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        if (candidate > endsNotBefore)
        {
            endsNotBefore = candidate;
        }
        return new RemovalGraceView
        {
            Phase = RemovalGracePhase.Running,
            Mode = state.RemovalGraceMode,
            NoticedAtUtc = noticed,
            EndsNotBeforeUtc = endsNotBefore,
        };
    }
}
