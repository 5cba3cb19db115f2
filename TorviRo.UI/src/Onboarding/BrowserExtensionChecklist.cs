using TorviRo.Common.Browsers;
using TorviRo.Common.Ipc;
using TorviRo.UI.Services;

namespace TorviRo.UI.Onboarding;

/// <summary>
/// One row of the checklist: an installed browser we know about, whether it supports our
/// extension and whether the extension was detected on it.
/// </summary>
/// <param name="ExtensionDetected">True once the matching browser extension was detected
/// for this browser.</param>
public sealed record BrowserExtensionCheck(string DisplayName, string ProcessName, string ExePath, bool SupportsExtension, bool ExtensionDetected, string? AccountUsername = null)
{
    /// <summary>
    /// An incompatible row is never protected, because its SupportsExtension is false.
    /// </summary>
    public bool IsProtected => SupportsExtension && ExtensionDetected;

    /// <summary>The per-row acknowledgement key — account-scoped, so the same browser under
    /// different accounts is acknowledged separately.</summary>
    public string AcknowledgementKey => $"{AccountUsername}|{ProcessName}";
}

/// <summary>
/// Onboarding checklist state: one row per known browser the user actually has installed.
/// Pure derivation — callers supply the installed browsers, sightings and profile check.
/// </summary>
public static class BrowserExtensionChecklist
{
    /// <summary>How recent an extension sighting report must be for the checklist to count
    /// the extension as loaded in that browser.</summary>
    public static readonly TimeSpan SightingFreshness = TimeSpan.FromMinutes(15);

    /// <summary>Builds the checklist rows: browsers that support the extension first, in
    /// catalog order, then incompatible browsers (left out when
    /// <paramref name="blockIncompatibleBrowsers"/> is true). For an account with no known
    /// browser, a single account-setup row is returned.</summary>
    public static IReadOnlyList<BrowserExtensionCheck> Build(
        IReadOnlyList<InstalledBrowser> installed,
        bool? blockIncompatibleBrowsers,
        IReadOnlyList<BrowserExtensionSighting> sightings,
        Func<string, bool> profileHasExtension,
        string? accountUsername = null)
    {
        List<(int Order, BrowserExtensionCheck Row)> rows = [];
        // Duplicates are matched case-insensitively. The first installed entry per process name
        // wins, so it supplies the row's ExePath.
        foreach (InstalledBrowser browser in installed.DistinctBy(b => b.ProcessName, StringComparer.OrdinalIgnoreCase))
        {
            // Compatible browsers are checked before the block flag, so they are listed whatever
            // that flag says.
            int compatibleIndex = IndexOf(BrowserCompatibilityCatalog.Compatible, browser.ProcessName);
            if (compatibleIndex >= 0)
            {
                BrowserCompatibilityCatalog.BrowserInfo info = BrowserCompatibilityCatalog.Compatible[compatibleIndex];
                // With no account, either a fresh sighting or the profile check counts as
                // detected. For a named account, only the profile check counts.
                bool detected = accountUsername is null
                    ? WasSighted(sightings, browser.ProcessName)
                        || profileHasExtension(browser.ProcessName)
                    : profileHasExtension(browser.ProcessName);
                // The catalog index is the sort key. Names come from the catalog entry, so their
                // casing follows the catalog rather than the installed entry.
                rows.Add((compatibleIndex, new BrowserExtensionCheck(
                    info.DisplayName, info.ProcessName, browser.ExePath, true, detected, accountUsername)));
                continue;
            }

            // Only true drops incompatible browsers; null and false both keep them.
            if (blockIncompatibleBrowsers == true)
            {
                continue;
            }

            int incompatibleIndex = IndexOf(BrowserCompatibilityCatalog.Incompatible, browser.ProcessName);
            // A browser found in neither catalog list gets no row at all.
            if (incompatibleIndex >= 0)
            {
                BrowserCompatibilityCatalog.BrowserInfo info = BrowserCompatibilityCatalog.Incompatible[incompatibleIndex];
                // The offset of 1000 sorts incompatible rows after every compatible one, provided
                // the compatible list stays under 1000 entries.
                rows.Add((1000 + incompatibleIndex,
                    new BrowserExtensionCheck(info.DisplayName, info.ProcessName, browser.ExePath, false, false, accountUsername)));
            }
        }
        // This fallback applies only for a named account. Without an account, an empty install
        // list yields an empty checklist.
        if (rows.Count == 0 && accountUsername is not null)
        {
            return
            [
                new BrowserExtensionCheck("Browsers", "account-setup", null!, true, false, accountUsername),
            ];
        }

        return rows.OrderBy(static r => r.Order).Select(static r => r.Row).ToList();
    }
    /// <summary>
    /// ["A","B","C"] gives "A, B and C", two names give "A and B", and no comma goes before "and".
    /// </summary>
    public static string JoinNames(IReadOnlyList<string> names) =>
        names.Count switch
        {
            0 => string.Empty,
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
        };

    /// <summary>A sighting within <see cref="SightingFreshness"/> whose browser is this
    /// <paramref name="processName"/> (case-insensitive) and whose age is a finite,
    /// non-negative number.</summary>
    private static bool WasSighted(IReadOnlyList<BrowserExtensionSighting> sightings, string processName) =>
        sightings.Any(s =>
            string.Equals(s.Browser, processName, StringComparison.OrdinalIgnoreCase)
            && double.IsFinite(s.SecondsSinceLastReport)
            && s.SecondsSinceLastReport >= 0
            && s.SecondsSinceLastReport <= SightingFreshness.TotalSeconds);

    /// <summary>Case-insensitive index of <paramref name="processName"/> in
    /// <paramref name="list"/>; -1 when it isn't there.</summary>
    private static int IndexOf(
        IReadOnlyList<BrowserCompatibilityCatalog.BrowserInfo> list,
        string processName)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i].ProcessName, processName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }
}
