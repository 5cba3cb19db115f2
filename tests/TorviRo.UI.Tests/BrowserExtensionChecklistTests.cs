/*
 * Tests BrowserExtensionChecklist.Build. It turns installed browsers, a flag, extension sightings
 * given as process and age, a compatibility predicate and an optional account into ordered rows.
 * Those rows are fed into the extension-fix journey to show when it may finish.
 */
using TorviRo.Common.Ipc;
using TorviRo.UI.Onboarding;
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class BrowserExtensionChecklistTests
{
    /// <summary>
    /// Holds two "chrome" entries that differ in case and path, plus "lynx", which never appears in
    /// the rows.
    /// </summary>
    private static readonly InstalledBrowser[] Installed =
        [new("Firefox", @"C:\ff.exe"), new("CHROME", @"C:\a\chrome.exe"), new("chrome", @"C:\b\chrome.exe"), new("privafen", @"C:\p.exe"), new("lynx", @"C:\l.exe")];

    [Fact]
    public void Known_browsers_are_listed_compatible_first_and_hold_the_fix_journey_until_protected()
    {
        // The predicate marks only "privafen" as compatible, and the one sighting is Chrome at age
        // 60.
        var rows = BrowserExtensionChecklist.Build(Installed, false, [new("chrome", 60)], process => process == "privafen");

        Assert.Equal([("Privafen Browser", true), ("Google Chrome", true), ("Mozilla Firefox", false)], rows.Select(row => (row.DisplayName, row.IsProtected)));
        // The duplicate Chrome collapses to one row that keeps the first-listed path.
        Assert.Equal(@"C:\a\chrome.exe", rows[1].ExePath);
        // Names are joined with commas, and "and" goes before the last one.
        Assert.Equal("Privafen Browser, Google Chrome and Mozilla Firefox", BrowserExtensionChecklist.JoinNames([.. rows.Select(row => row.DisplayName)]));

        var fix = OnboardingStateMachine.ForBrowserExtensionFix();
        fix.BrowserExtensionChecks = rows;
        // Firefox is the only unprotected row, and that alone holds CanFinish false.
        Assert.Equal(("Mozilla Firefox", false), (fix.UnprotectedBrowsers.Single().DisplayName, fix.CanFinish));
        // With the flag set to true, the same inputs let the journey finish, so Firefox no longer
        // holds it.
        fix.BrowserExtensionChecks = BrowserExtensionChecklist.Build(Installed, true, [new("chrome", 60)], process => process == "privafen");
        Assert.True(fix.CanFinish);
    }

    [Fact]
    public void Only_fresh_sightings_count_and_an_account_is_judged_by_its_profile_alone()
    {
        InstalledBrowser[] chrome = [new("chrome", "chrome.exe")];
        // Ages of 901, -1 and NaN are all rejected, while 5 and 60 count elsewhere.
        foreach (var age in new[] { 901, -1, double.NaN })
        {
            Assert.False(BrowserExtensionChecklist.Build(chrome, null, [new("chrome", age)], _ => false)[0].ExtensionDetected);
        }

        // Once an account is given, a fresh sighting of the machine's Chrome no longer marks the
        // extension as detected.
        Assert.False(BrowserExtensionChecklist.Build(chrome, null, [new("chrome", 5)], _ => false, "kid")[0].ExtensionDetected);
        var setup = Assert.Single(BrowserExtensionChecklist.Build([], null, [], _ => true, "kid"));
        // The key is the account name, a pipe, then the process name.
        Assert.Equal(("account-setup", false, "kid|account-setup"), (setup.ProcessName, setup.IsProtected, setup.AcknowledgementKey));
        Assert.Empty(BrowserExtensionChecklist.Build([], null, [], _ => true));
    }
}
