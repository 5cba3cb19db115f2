using System.Diagnostics;

namespace TorviRo.UI.Services;

/// <summary>
/// Opens a Privafen ID URL in the parent's browser (the pairing code page).
/// Callers pass the URL through without reassembling it.
/// </summary>
public static class PrivafenIdBrowserLauncher
{
    /// <summary>
    /// Deterministic opt-out: when this variable is "1", no browser tab is
    /// opened.
    /// </summary>
    public const string DisableEnvVar = "KAHFGUARD_DISABLE_BROWSER_LAUNCH";

    public static void Open(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (Environment.GetEnvironmentVariable(DisableEnvVar) == "1")
        {
            return;
        }
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser; without it the
            // URL would be started as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // The pairing flow continues without the browser.
        }
    }
}
