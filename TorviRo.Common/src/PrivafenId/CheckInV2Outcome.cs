namespace TorviRo.Common.PrivafenId;

/// <summary>
/// Outcome of one v2 check-in.
/// </summary>
public enum CheckInV2Outcome
{
    /// <summary>
    /// Zero is the default value, so an unset outcome reads as Success.
    /// </summary>
    Success = 0,
    NotSupported,
    Unauthorized,
    Rejected,
    Unreachable,
}
