using System.Windows;

using TorviRo.Common.PrivafenId;
using TorviRo.Common.Sync;

namespace TorviRo.UI.Services;

/// <summary>
/// Plain-language presentation of the runtime Privafen ID sync state for the
/// Settings page.
///
/// Deliberately omits anything a parent shouldn't see: access tokens,
/// refresh tokens, service URL, raw device ID, raw HTTP status, raw policy
/// JSON.
/// </summary>
public sealed partial class PrivafenIdSyncCardViewModel
{
    /// <summary>
    /// A null state throws; every property below is computed from State on each read.
    /// </summary>
    public PrivafenIdSyncCardViewModel(SyncAccountState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        State = state;
    }

    public SyncAccountState State { get; }

    /// <summary>
    /// Any status other than NotSignedIn counts here, while the next-sync estimate requires exactly
    /// SignedIn.
    /// </summary>
    private bool IsSignedIn => State.Status != SyncAccountStatus.NotSignedIn;

    public string OwnerText
    {
        get
        {
            // An unknown mode yields an empty string, which collapses the owner line.
            return State.Mode switch
            {
                PrivafenIdDeviceMode.DedicatedChild => string.IsNullOrEmpty(State.DisplayName)
                    ? "Set up for: this child"
                    : $"Set up for: {State.DisplayName}",
                PrivafenIdDeviceMode.Shared => "Shared between you and your child",
                PrivafenIdDeviceMode.Fleet => string.IsNullOrEmpty(State.OrganizationName)
                    ? "Managed by your organization"
                    : $"Managed by {State.OrganizationName}",
                _ => string.Empty,
            };
        }
    }

    /// <summary>True when this device is managed by an organization.</summary>
    public bool IsFleet => State.Mode == PrivafenIdDeviceMode.Fleet;

    private string OrganizationLabel =>
        string.IsNullOrEmpty(State.OrganizationName) ? "Your organization" : State.OrganizationName;

    public Visibility OwnerVisibility =>
        IsSignedIn && OwnerText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string NextSyncText
    {
        get
        {
            // There is no estimate without a recorded sync or outside the SignedIn status.
            if (State.Status != SyncAccountStatus.SignedIn || State.LastSyncUtc is not { } last)
            {
                return string.Empty;
            }

            if (IsFleet)
            {
                return "Checks for policy changes every minute.";
            }

            // The last sync plus the base interval plus half the maximum jitter, e.g. a 5-minute
            // base and a 1-minute jitter turn a 10:00 sync into about 10:05. Only hours and
            // minutes are shown.
            var nextUtc = last + PrivafenIdPollingSchedule.BaseInterval
                + TimeSpan.FromTicks(PrivafenIdPollingSchedule.MaxJitter.Ticks / 2);
            return $"Next sync: around {nextUtc.ToLocalTime():HH:mm} (estimate)";
        }
    }

    public Visibility NextSyncVisibility =>
        NextSyncText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string CapabilityText
    {
        // Checked in order: an active delegated-write deadline on a child device, then fleet, then
        // the reported write capability.
        get
        {
            // A parent has approved this PC for delegated writes: show the
            // deadline so nobody assumes the setting is permanent.
            if (IsSendingOnParentApproval && State.DelegatedWritesUntilUtc is { } until)
            {
                return $"Sending allowed until {until.ToLocalTime():HH:mm} — a parent approved this PC, "
                    + "so rules changed here reach your Privafen ID account too. After that, rules are "
                    + "managed from your phone again.";
            }
            if (State.Mode == PrivafenIdDeviceMode.Fleet)
            {
                // A receive-only installation: nothing set here is sent.
                return $"Receiving policy — {OrganizationLabel}'s rules are added to this PC "
                    + "automatically. Rules you add here stay on this PC and are never sent to the "
                    + "organization.";
            }
            return WriteCapabilityText;
        }
    }

    /// Shown only for a signed-in child device.
    public Visibility ApproveWritesVisibility =>
        IsSignedIn && State.Mode == PrivafenIdDeviceMode.DedicatedChild
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string ApproveWritesButtonText => IsSendingOnParentApproval
        ? "Extend for another 15 minutes…"
        : "Allow this PC to send changes…";

    /// <summary>
    /// The Refused wording depends on mode; any other capability, including an unconfirmed one,
    /// gets the pending text.
    /// </summary>
    private string WriteCapabilityText => State.WriteCapability switch
    {
        PrivafenIdWriteCapability.Permitted => "Syncing both ways — rules set here reach your Privafen ID account, "
            + "and rules set on your phone reach this PC.",
        PrivafenIdWriteCapability.Refused => State.Mode == PrivafenIdDeviceMode.Shared
            ? "Read-only — your own Privafen ID account is supervised by someone else, "
                + "so this PC can receive rules but can't send any. If that's unexpected, "
                + "check who supervises your account at accounts.example."
            : "Receiving only — rules for this PC are managed from your phone. This is expected "
                + "for a child device; local changes here won't be sent to your account unless a "
                + "parent allows it below.",
        _ => "Sync direction is not confirmed yet — this updates automatically after the first sync.",
    };

    /// <summary>
    /// True only for a shared device whose write capability is refused
    /// (receive-only).
    /// </summary>
    public bool IsSupervisedParentReadOnly =>
        State.WriteCapability == PrivafenIdWriteCapability.Refused
            && State.Mode == PrivafenIdDeviceMode.Shared;

    public string ActivitySummaryText
    {
        get
        {
            if (!IsSignedIn)
            {
                return string.Empty;
            }

            // Signed in but with no cycle outcome yet gets a fixed line rather than an empty
            // summary.
            if (State.LastCycleOutcome is null)
            {
                return "No sync cycle has run yet.";
            }

            var receive = HumanizeOutcome(State.LastCycleOutcome);
            // A missing push outcome reads "not attempted", the same as the NotAttempted value.
            var send = State.LastPushOutcome is { } push ? HumanizeOutcome(push) : "not attempted";
            return $"Last cycle — receiving: {receive}; sending: {send}.";
        }
    }

    public Visibility ActivityVisibility =>
        IsSignedIn ? Visibility.Visible : Visibility.Collapsed;

    public IReadOnlyList<string> Diagnostics => State.Diagnostics;

    public Visibility DiagnosticsVisibility =>
        State.Diagnostics.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The empty-state note is hidden when the last cycle or push needs parent repair, even with no
    /// diagnostics listed.
    /// </summary>
    public Visibility DiagnosticsEmptyVisibility =>
        State.Diagnostics.Count == 0 && !LastCycleNeedsParentAttention
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Ordinal, case-sensitive match against the outcome strings; an unrecognized outcome never
    /// counts as actionable.
    /// </summary>
    public bool LastCycleNeedsParentAttention =>
        (State.LastCycleOutcome is { } cycle && ParentActionableOutcomes.Contains(cycle))
        || (State.LastPushOutcome is { } push && ParentActionableOutcomes.Contains(push));

    public string DiagnosticsCountText
    {
        get
        {
            var count = State.Diagnostics.Count;
            // Zero gives an empty string and one is singular, e.g. 3 gives "3 items need
            // attention".
            return count switch
            {
                0 => string.Empty,
                1 => "1 item needs attention",
                _ => $"{count} items need attention",
            };
        }
    }

    /// <summary>
    /// Parent-repairable outcomes: a rejected or orphaned connection
    /// (Forbidden, DeviceNotFound, SupervisionRevoked) is remove-and-repair
    /// work, not a transient hiccup to wait out the way Unauthorized or
    /// Unreachable are.
    /// </summary>
    private static readonly HashSet<string> ParentActionableOutcomes = new(StringComparer.Ordinal)
    {
        "Forbidden", "DeviceNotFound", "SupervisionRevoked",
    };

    /// <summary>
    /// Maps outcome names to parent wording; anything unlisted shows "unknown" rather than the raw
    /// name.
    /// </summary>
    private static string HumanizeOutcome(string outcome) => outcome switch
    {
        "NotSignedIn" => "not signed in",
        "Applied" => "applied",
        "NoSectionsToApply" or "NoPendingChanges" => "nothing new",
        "Conflict" => "a conflict was retried",
        "ApplyRejected" => "rejected locally, will retry",
        "Unauthorized" => "refreshing credentials",
        "Forbidden" => "refused by Privafen ID",
        "DeviceNotFound" => "no device bound",
        "SupervisionRevoked" => "removed from Privafen ID account",
        "Unreachable" => "couldn't reach Privafen ID",
        "ServerError" => "Privafen ID server error",
        "NotAttempted" => "not attempted",
        "SkippedWriteRefused" => "skipped (read-only)",
        "PartiallyApplied" => "partly applied",
        _ => "unknown",
    };
}

public sealed partial class PrivafenIdSyncCardViewModel
{
    /// <summary>True while a parent's approval lets this child PC send its changes.</summary>
    public bool IsSendingOnParentApproval =>
        State is { Mode: PrivafenIdDeviceMode.DedicatedChild, DelegatedWritesUntilUtc: { } until }
        && until > DateTimeOffset.UtcNow;
}
