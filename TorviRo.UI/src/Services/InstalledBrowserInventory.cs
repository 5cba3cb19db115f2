using System.IO;
using Microsoft.Win32;

using TorviRo.Common.Activity;

namespace TorviRo.UI.Services;

/// <summary>One browser found on this device.</summary>
public sealed record InstalledBrowser(string ProcessName, string ExePath);

/// <summary>
/// Recognizes the browsers installed on THIS device for the browser picker.
///
/// Discovery order: the StartMenuInternet clients first, then App Paths,
/// then the handful of well-known install folders for browsers that publish
/// to neither (including per-user installs under %LOCALAPPDATA%).
///
/// Known limit: App Paths is machine-wide, so a registered exe path is a
/// candidate to choose, not proof the browser is installed for this user.
/// The gate is <see cref="File.Exists(string)"/> (something occupies that
/// path).
/// </summary>
public static class InstalledBrowserInventory
{
    /// <summary>
    /// Deterministic override: "firefox=C:\Program Files\Mozilla Firefox\firefox.exe;privafen=..."
    /// Names are lowercased process names without ".exe".
    /// </summary>
    public const string OverrideEnvVar = "KAHFGUARD_BROWSER_INVENTORY";

    /// <summary>
    /// Any value counts as overridden, including one that parses to no browsers.
    /// </summary>
    public static bool IsOverridden => Environment.GetEnvironmentVariable(OverrideEnvVar) is not null;

    /// <summary>
    /// <paramref name="userSid"/>: the signed-in parent's SID. An elevated
    /// process reading <see cref="Registry.CurrentUser"/> reads the
    /// ELEVATING account's hive, never the parent's.
    /// </summary>
    public static IReadOnlyList<InstalledBrowser> Discover(string localApplicationData = null, string userSid = null)
    {
        // When the override is set, the registry and disk are never read and its paths are
        // returned without an existence check.
        var env = Environment.GetEnvironmentVariable(OverrideEnvVar);
        if (env is not null)
        {
            return ParseOverride(env);
        }

        // Case-insensitive keys plus Add's keep-first rule mean the first source to find a process
        // name decides its path: StartMenuInternet, then App Paths, then the folder list.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            AddFromStartMenuInternet(found, userSid);
            AddFromAppPaths(found, userSid);
            AddFromKnownFolders(found, localApplicationData);
        }
        catch
        {
            // Never break onboarding or settings: an empty or partial
            // inventory is returned as it stands.
        }

        // Sorted by name so the picker order does not depend on registry or folder order.
        return found.Select(pair => new InstalledBrowser(pair.Key, pair.Value))
            .OrderBy(b => b.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<InstalledBrowser> ParseOverride(string value)
    {
        // Example: " Firefox = C:\ff\firefox.exe;;chrome" gives one entry ("firefox",
        // "C:\ff\firefox.exe"). Empty entries and entries lacking a name, '=' or path are dropped.
        // Splitting at the first '=' only lets a path contain '='.
        return value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => entry.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0)
            .Select(parts => new InstalledBrowser(parts[0].ToLowerInvariant(), parts[1]))
            .GroupBy(b => b.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// The executable an Open / StartMenuInternet command line launches:
    /// quoted or bare, environment variables expanded. Commands without a
    /// quoted path or an ".exe" yield nothing.
    /// </summary>
    public static string ExtractExePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        // The quoted form returns the text between the first two quotes. An unclosed or empty
        // quote gives null.
        if (expanded.StartsWith('"'))
        {
            var close = expanded.IndexOf('"', 1);
            return close > 1 ? expanded[1..close] : null;
        }

        // The bare form cuts just after the first ".exe", e.g. "C:\App\b.exe --new-window" gives
        // "C:\App\b.exe".
        var exe = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? expanded[..(exe + ".exe".Length)] : null;
    }

    /// <summary>
    /// Which known browser (if any) lives at <paramref name="exePath"/>.
    /// Registered names win; for an unregistered path, a sibling browser exe
    /// in the same folder identifies the browser family (chrome.exe in a
    /// Chrome-flavoured updater folder still resolves to "chrome").
    /// </summary>
    public static (string ProcessName, string ExePath)? ResolveBrowser(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return null;
        }

        var registeredName = Path.GetFileNameWithoutExtension(exePath);
        // Registered file names are lowercased for the lookup and returned lowercased, so
        // dictionary keys and picker names share one casing.
        if (DesktopActivityTracker.BrowserProcesses.Contains(registeredName.ToLowerInvariant()))
        {
            // A registration whose target is gone (uninstalled browser, App
            // Paths key left behind) is stale data: the picker would show a
            // name that accomplishes nothing.
            return File.Exists(exePath)
                ? (registeredName.ToLowerInvariant(), exePath)
                : null;
        }

        var directory = Path.GetDirectoryName(exePath);
        if (directory is null || !Directory.Exists(directory))
        {
            return null;
        }

        // When a folder holds more than one browser exe, the first sibling in BrowserProcesses
        // order wins.
        foreach (var candidate in DesktopActivityTracker.BrowserProcesses)
        {
            var sibling = Path.Combine(directory, candidate + ".exe");
            if (File.Exists(sibling))
            {
                return (candidate, sibling);
            }
        }

        return null;
    }

    private static void AddFromStartMenuInternet(Dictionary<string, string> found, string userSid)
    {
        foreach (var root in RegistryRoots(userSid))
        {
            using (root)
            using (var clients = root.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
            {
                if (clients is null)
                {
                    continue;
                }

                foreach (var clientName in clients.GetSubKeyNames())
                {
                    using var command = clients.OpenSubKey($@"{clientName}\shell\open\command");
                    // A missing command key or default value flows through as null and adds
                    // nothing.
                    Add(found, ResolveBrowser(ExtractExePath(command?.GetValue(null) as string)));
                }
            }
        }
    }

    private static void AddFromAppPaths(Dictionary<string, string> found, string userSid)
    {
        foreach (var root in RegistryRoots(userSid))
        {
            using (root)
            {
                // Look up every known browser executable not found yet the
                // App Paths way.
                foreach (var browser in DesktopActivityTracker.BrowserProcesses)
                {
                    // Skips names an earlier source or hive already resolved, so App Paths never
                    // replaces a StartMenuInternet path.
                    if (found.ContainsKey(browser))
                    {
                        continue;
                    }

                    using var key = root.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{browser}.exe");
                    Add(found, ResolveBrowser(ExtractExePath(key?.GetValue(null) as string)));
                }
            }
        }
    }

    private static void AddFromKnownFolders(Dictionary<string, string> found, string localApplicationData)
    {
        // Callers can pass the parent's own LocalAppData; otherwise the running account's folder
        // is used.
        var local = localApplicationData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        // List order is priority: a per-user install comes before a machine-wide one of the same
        // browser, and the first existing path per process name is kept.
        string[] wellKnown =
        [
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programFiles, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programFilesX86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programFilesX86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(programFiles, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(local, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
            Path.Combine(programFiles, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
            Path.Combine(local, @"Programs\Opera\opera.exe"),
            Path.Combine(local, @"Programs\Opera GX\opera.exe"),
            Path.Combine(local, @"Vivaldi\Application\vivaldi.exe"),
            Path.Combine(programFiles, @"Vivaldi\Application\vivaldi.exe"),
            Path.Combine(programFiles, @"Mozilla Firefox\firefox.exe"),
            Path.Combine(local, @"Obvadex\Privafen-Browser\Application\privafen.exe"),
            Path.Combine(local, @"Privafen\PrivafenBrowser\Application\privafen.exe"),
        ];

        foreach (var exePath in wellKnown)
        {
            // A relative LOCALAPPDATA would resolve against the working
            // directory.
            if (Path.IsPathRooted(exePath))
            {
                Add(found, ResolveBrowser(exePath));
            }
        }
    }

    private static void Add(Dictionary<string, string> found, (string ProcessName, string ExePath)? browser)
    {
        // Null results and names already present are ignored; the earlier path always stays.
        if (browser is { } b && !found.ContainsKey(b.ProcessName))
        {
            found[b.ProcessName] = b.ExePath;
        }
    }

    /// <summary>
    /// Machine hives first, then the per-user hive: HKU\{sid} when a SID is
    /// given (an elevated process cannot reach it through CurrentUser),
    /// otherwise CurrentUser.
    /// </summary>
    private static IEnumerable<RegistryKey> RegistryRoots(string userSid)
    {
        // Each key yielded here is disposed by the caller's using block.
        yield return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        yield return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        if (userSid is null)
        {
            yield return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        }
        else
        {
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            // A SID whose hive is not loaded yields null, so only the machine hives are searched.
            var hive = users.OpenSubKey(userSid);
            if (hive is not null)
            {
                yield return hive;
            }
        }
    }
}
