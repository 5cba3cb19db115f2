namespace TorviRo.Common.Browsers;

/// <summary>The browsers the Privafen extension runs in, and those it cannot.</summary>
public static class BrowserCompatibilityCatalog
{
    /// <summary>A browser by its name and its lowercase process name without ".exe".</summary>
    public sealed record BrowserInfo(string DisplayName, string ProcessName);

    public static IReadOnlyList<BrowserInfo> Compatible { get; } =
    [
        new("Privafen Browser", "privafen"),
        new("Google Chrome", "chrome"),
        new("Microsoft Edge", "msedge"),
        new("Brave", "brave"),
        new("Vivaldi", "vivaldi"),
    ];

    public static IReadOnlyList<BrowserInfo> Incompatible { get; } =
    [
        new("Mozilla Firefox", "firefox"),
        new("Opera", "opera"),
    ];
}
