/*
 * Removal grace phase: none, running or stood down, with zero as None.
 */
namespace TorviRo.Common.Protection;

public enum RemovalGracePhase
{
    None = 0,
    Running = 1,
    StoodDown = 2
}
