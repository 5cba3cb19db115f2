namespace TorviRo.Common.Activity;

/// <summary>What the desktop activity tracker knows of the programs it watches.</summary>
public static class DesktopActivityTracker
{
    /// <summary>Browser process names, lowercase without ".exe", in the order a folder's exe is matched.</summary>
    public static IReadOnlyList<string> BrowserProcesses { get; } =
        ["privafen", "chrome", "msedge", "brave", "vivaldi", "opera", "firefox"];
}
