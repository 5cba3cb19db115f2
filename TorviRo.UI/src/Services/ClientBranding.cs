using TorviRo.Common.Ipc;

namespace TorviRo.UI.Services;

/// <summary>The product's name as the UI shows it.</summary>
public static class ClientBranding
{
    public const string ProductName = "TorviRo";
}

/// <summary>Which recovery pane a locked PC offers, from the mode the service last reported.</summary>
public static class PinRecoveryCopy
{
    public static bool IsFleet(string? lastMode) => string.Equals(lastMode, RecoveryPaneModes.Fleet, StringComparison.OrdinalIgnoreCase);
}
