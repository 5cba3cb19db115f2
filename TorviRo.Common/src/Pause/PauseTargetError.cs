/*
 * Names the outcomes of checking a pause target, with None for no error.
 */
namespace TorviRo.Common.Pause;

public enum PauseTargetError
{
    /// <summary>
    /// First member is zero, so an unset value reads as None.
    /// </summary>
    None,
    Empty,
    NotBareExeName,
    Protected
}
