/*
 * Enums for the device pairing mode, the outcomes of pairing and write delegation, and the status
 * of a pairing code.
 */
namespace TorviRo.Common.PrivafenId;

public enum PrivafenIdDeviceMode
{
    DedicatedChild,
    Shared,
    Fleet,
}

/// <summary>
/// Success is the zero member, so a default PairingOutcome reads as Success.
/// </summary>
public enum PairingOutcome
{
    Success,
    InvalidCode,
    ExpiredCode,
    InvalidRequest,
    ChildLimit,
    PinExhausted,
    RateLimited,
    ChildCreationFailed,
    Unreachable,
    PairingUnavailable,
    ServerError,
    UnreadableSuccess,
    OrgSuspended,
    PersonNotInOrg,
    SeatLimit,
    Locked,
    AuthorizationPending,
    ModeMismatch,
    WrongMintSecret,
    WrongDevice,
    CodeConsumed,
    DeviceRemoved,
}

/// <summary>
/// Success is the zero member here too, so an unset value reads as Success rather than a failure.
/// </summary>
public enum PrivafenIdDelegationOutcome
{
    Success,
    NotSignedIn,
    NotNeeded,
    NotPaired,
    InvalidLockPin,
    LockedOut,
    NotEnabled,
    RateLimited,
    Unreachable,
    ServerError,
}

public enum PairingCodeStatus
{
    Pending,
    Named,
    Consumed,
}
