/*
 * String forms of the removal grace modes and phases, with the same member names as the
 * RemovalGraceMode and RemovalGracePhase enums.
 */
namespace TorviRo.Common.Ipc;

public static class RemovalGraceModes
{
    public const string Family = "family";
    public const string Fleet = "fleet";
    public const string Unknown = "unknown";
}

public static class RemovalGraceStates
{
    public const string None = "none";
    public const string Running = "running";
    public const string StoodDown = "stoodDown";
}
