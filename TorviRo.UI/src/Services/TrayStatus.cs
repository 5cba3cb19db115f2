using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;

namespace TorviRo.UI.Services;

/// <summary>What the tray icon shows: its icon, tooltip and greyed status rows, from what the service reports.</summary>
public sealed record TrayStatus(TrayIconState State, string Tooltip, IReadOnlyList<string> Rows)
{
    public static TrayStatus Unreachable { get; } =
        new(TrayIconState.Off, $"{ClientBranding.ProductName}: service not reachable", ["Protection service not reachable"]);

    /// <summary>
    /// Active while protecting; Paused while a removal grace counts down; Off once protection has
    /// stood down.
    /// </summary>
    public static TrayStatus From(GuardConfig config, GetRemovalGraceStatusResponse? grace)
    {
        var mode = config.Mode switch
        {
            ProtectionMode.BlockSelected => "Mode: block selected apps and sites",
            ProtectionMode.AllowListOnly => "Mode: allowed apps and sites only",
            ProtectionMode.Off => "Mode: rules and limits only",
            _ => "Mode: not set up yet",
        };
        return grace?.State switch
        {
            RemovalGraceStates.Running => new(TrayIconState.Paused, $"{ClientBranding.ProductName}: removal pending",
                [mode, $"Removed from Privafen ID; protection ends after {grace.EndsNotBeforeUtc?.ToLocalTime():g}"]),
            RemovalGraceStates.StoodDown => new(TrayIconState.Off, $"{ClientBranding.ProductName}: protection stood down",
                [mode, "Removed from Privafen ID; protection has stood down"]),
            _ => new(TrayIconState.Active, $"{ClientBranding.ProductName}: protecting", [mode]),
        };
    }
}
