namespace TorviRo.Common.Ipc;

/// <summary>Empty request body; per the wire envelope, kinds are 1:1 with request types.</summary>
public sealed record GetPrivafenIdPairingStatusRequest;

/// <summary>
/// Wire signal for <c>PrivafenIdGetPairingStatus</c>.
/// </summary>
public sealed record GetPrivafenIdPairingStatusResponse
{
    /// <summary>
    /// The text of each constant is what travels in State, so changing a value instead of adding a
    /// new one changes the contract for both ends of the IPC link.
    /// </summary>
    public const string None = "None";
    /// <summary>
    /// Waiting is the only state that carries a code lifetime and poll interval; in every other
    /// state ExpiresUtc is null and IntervalSeconds is left at its default of 0.
    /// </summary>
    public const string Waiting = "Waiting";
    public const string Approved = "Approved";
    public const string Paired = "Paired";
    /// <summary>
    /// Error is filled in only for this state, so read it only after State equals Failed.
    /// </summary>
    public const string Failed = "Failed";
    /// <summary>
    /// Expired is kept apart from Failed and carries no Error code, since Error is set only for
    /// Failed.
    /// </summary>
    public const string Expired = "Expired";

    /// <summary>One of the state literals defined as constants on this type.</summary>
    public required string State { get; init; }

    /// <summary>Stable error code; set only when <see cref="State"/> = <see cref="Failed"/>.</summary>
    public string? Error { get; init; }

    /// <summary>Code TTL (UTC); set only when <see cref="State"/> = <see cref="Waiting"/>.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>Minimum poll interval; "Waiting" only.</summary>
    public int IntervalSeconds { get; init; }

    /// <summary>Client mode reported by the redirect; for diagnostics only.</summary>
    public string? Mode { get; init; }

    /// <summary>Parent display name; "Paired" / "AlreadyPaired" only.</summary>
    public string? DisplayName { get; init; }
}

/// <summary>Empty request body; per the wire envelope, kinds are 1:1 with request types.</summary>
public sealed record CancelPrivafenIdPairingRequest;

/// <summary>Wire signal for <c>PrivafenIdCancelPairing</c>.</summary>
public sealed record CancelPrivafenIdPairingResponse
{
    /// <summary>"Cancelled" or "NoActiveSession".</summary>
    public required string Status { get; init; }
}

/// <summary>Empty request body; per the wire envelope, kinds are 1:1 with request types.</summary>
public sealed record GetPrivafenIdAuthStateRequest;

/// <summary>
/// Wire signal for <c>PrivafenIdGetAuthState</c>. Local-cache-only: read from
/// the protected token file + current policy — no network, no mutation.
/// </summary>
public sealed record GetPrivafenIdAuthStateResponse
{
    /// <summary>Token file exists and decrypts OR holds a v1 cached-user blob.</summary>
    public required bool SignedIn { get; init; }

    /// <summary>Parent email; cloud mode only.</summary>
    public string? Email { get; init; }

    /// <summary>Parent user id (token <c>sub</c>); cloud mode only.</summary>
    public string? UserId { get; init; }

    /// <summary>ID Token name-claim, else email local-part, else user id.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Last successful refresh time (null for v1 users).</summary>
    public DateTimeOffset? LastRefreshUtc { get; init; }

    /// <summary>
    /// True when cloud sign-in is possible now.
    /// </summary>
    public required bool PairingAvailable { get; init; }

    /// <summary>
    /// The device mode, a <see cref="PrivafenId.PrivafenIdDeviceMode"/> name (the UI parses it so);
    /// null when the policy is unknown.
    /// </summary>
    public string? Mode { get; init; }

    /// <summary>Granted scope; absent (null) for deviceGroup policies and when the policy is unknown.</summary>
    public string? Scope { get; init; }

    /// <summary>
    /// Expiry of delegated writes; absent (null) for deviceGroup policies / unknown policy.
    /// </summary>
    public DateTimeOffset? DelegatedWritesUntilUtc { get; init; }

    /// <summary>Echoed from the policy; absent when no policy snapshot exists.</summary>
    public string? OrganizationName { get; init; }
}
