/*
 * Whether a recovery code set is active or pending, and how loading ended.
 */
namespace TorviRo.Common.Security;

public enum RecoveryCodeState
{
    Active = 0,
    Pending = 1
}

public enum RecoveryCodeLoadStatus
{
    Missing,
    Loaded,
    Invalid
}
