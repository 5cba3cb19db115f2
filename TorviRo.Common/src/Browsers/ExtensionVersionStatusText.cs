namespace TorviRo.Common.Browsers;

/// <summary>
/// Vocabulary-check approved dashboard status text for browser extension
/// version status. Constructed from <see cref="ExtensionVersionPolicy"/>
/// and the reviewed browser short-name vocabulary only — no raw
/// browser-controlled strings.
/// </summary>
public static class ExtensionVersionStatusText
{
    /// <summary>The exact approved tray update-notice sentence. No version token.</summary>
    public static string TrayNotice(string browserProcessName)
        => $"PrivafenGuard needs a browser update. Close and reopen {ShortName(browserProcessName)} to finish.";

    /// <summary>Status text for one version. Null when unparseable.</summary>
    public static string? ForVersion(string browserProcessName, string version)
    {
        // Only the normalized form is shown or compared, so the text holds just digits and dots.
        if (!ExtensionVersionPolicy.TryNormalize(version, out var normalized)) return null;
        // The below-minimum text names the browser and shows no version.
        return ExtensionVersionPolicy.IsAtLeastMinimum(normalized)
            ? $"Browser extension: up to date ({normalized})"
            : $"Updating. Close and reopen {ShortName(browserProcessName)} to finish.";
    }

    /// <summary>Reviewed vocabulary short name; unknown/null degrades to a neutral generic.</summary>
    public static string ShortName(string? browserProcessName) => browserProcessName?.Trim().ToLowerInvariant() switch
    {
        "chrome" => "Chrome",
        "msedge" or "edge" => "Edge",
        "brave" => "Brave",
        "privafen" => "Privafen Browser",
        _ => "your browser",
    };
}
