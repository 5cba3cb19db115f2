namespace TorviRo.Common.Ipc;

/// <summary>
/// Notification the Core broadcasts whenever the config is saved and committed.
/// </summary>
public sealed record ConfigChangedNotification
{
    /// <summary>Gets the new configuration revision number for this snapshot.</summary>
    public required long Revision { get; init; }

    /// <summary>Gets the list of config section names that changed.</summary>
    public required string[] ChangedSections { get; init; }

    /// <summary>Gets which connected client made the change, so it can skip its own echo.</summary>
    public required string Origin { get; init; }
}
