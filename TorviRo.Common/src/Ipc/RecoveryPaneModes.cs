namespace TorviRo.Common.Ipc;

/// <summary>
/// Which credential-entry pane the interactive shell should show when locked. String constants
/// keep this a plain, serialization-free value on an in-process path.
/// </summary>
public static class RecoveryPaneModes
{
    /// <summary>Show the family recovery pane (PIN OR recovery key, unconfigured pane hidden).</summary>
    public const string Family = "family";

    /// <summary>Show the fleet recovery pane (recovery key only).</summary>
    public const string Fleet = "fleet";
}
