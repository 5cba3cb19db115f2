/*
 * Tests the extension version rules and the tracker that decides when to show an "update the
 * extension" notice. The tracker keeps a file-backed state, and a settable clock moves time across
 * its calls. The first-seen time for each browser and the last-shown time control a once-a-day
 * notice.
 */
using TorviRo.Common.Browsers;

namespace TorviRo.Common.Tests;

public sealed class ExtensionUpdateTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp directory, and
    /// Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("torviro-ext-").FullName;
    private string FilePath => Path.Combine(_dir, "notice.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Version_policy_compares_dotted_versions_against_the_minimum()
    {
        Assert.Equal(0, ExtensionVersionPolicy.Compare("1.6", "1.6.0.0"));
        Assert.Equal(1, ExtensionVersionPolicy.Compare("1.10.0", "1.9.9"));
        // A version that cannot be parsed sorts below any valid one, and two such versions compare
        // equal.
        Assert.Equal(-1, ExtensionVersionPolicy.Compare("beta", "0.0.1"));
        Assert.Equal(0, ExtensionVersionPolicy.Compare("beta", "1..2"));
        Assert.True(ExtensionVersionPolicy.TryNormalize("01.6", out var normalized));
        Assert.Equal("1.6", normalized);

        // The minimum lies above 1.5.99 and at or below 1.6.0, while unparseable text counts as
        // neither below nor at the minimum.
        Assert.True(ExtensionVersionPolicy.IsAtLeastMinimum("1.6.0"));
        Assert.True(ExtensionVersionPolicy.IsBelowMinimum("1.5.99"));
        Assert.False(ExtensionVersionPolicy.IsBelowMinimum("garbage"));
        Assert.False(ExtensionVersionPolicy.IsAtLeastMinimum("garbage"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("1.2.3.4.5")]             // too many parts
    [InlineData("1..2")]                  // empty part
    [InlineData("1.-2")]                  // not a digit
    [InlineData("2147483648")]            // over int.MaxValue
    [InlineData("1.2.3.00000000000000004")] // over MaxLength
    public void Version_policy_rejects_non_conforming_versions(string version)
        => Assert.False(ExtensionVersionPolicy.TryNormalize(version, out _));

    [Fact]
    public void Tracker_shows_a_notice_once_a_day_after_a_day_below_minimum_across_restarts()
    {
        var clock = new Clock { Now = T0 };
        // Every call builds a new tracker and store over the same file, so only what the file
        // keeps carries over, as after a restart.
        ExtensionUpdateNotice? Evaluate(string version) => new ExtensionUpdateNoticeTracker(new FileExtensionUpdateNoticeStateStore(FilePath), clock)
            .Evaluate([new ExtensionVersionObservation("Chrome", true, version)]);

        // The first sighting below the minimum only records the time. At 25 hours, more than a day
        // has passed since then, so the notice appears with the lower-cased process name.
        Assert.Null(Evaluate("1.5.0"));
        clock.Now = T0.AddHours(25);
        var notice = Evaluate("1.5.0");
        Assert.Equal("chrome", notice?.ProcessName);
        Assert.Contains("Close and reopen Chrome", notice!.Text);

        // The last notice was at hour 25, so hour 48 is 23 hours later and gives nothing, while
        // hour 49 is exactly 24 hours later and is enough.
        clock.Now = T0.AddHours(48);
        Assert.Null(Evaluate("1.5.0"));
        clock.Now = T0.AddHours(49);
        Assert.NotNull(Evaluate("1.5.0"));

        // Once the version reaches the minimum, no notice is shown and the browser's first-seen
        // entry is removed.
        Assert.Null(Evaluate("1.6.0"));
        Assert.Empty(new FileExtensionUpdateNoticeStateStore(FilePath).Load().FirstSeenBelowUtc);
    }

    [Fact]
    public void Tracker_skips_unknown_browsers_shows_the_oldest_first_and_clamps_future_times()
    {
        var store = new FileExtensionUpdateNoticeStateStore(FilePath);
        // Edge and Brave were first seen three and two days back, while Chrome's first-seen time
        // and the last-shown time lie five and nine days in the future.
        store.Save(new ExtensionUpdateNoticeState(
            new Dictionary<string, DateTimeOffset> { ["msedge"] = T0.AddDays(-3), ["brave"] = T0.AddDays(-2), ["chrome"] = T0.AddDays(5) },
            T0.AddDays(9)));
        var clock = new Clock { Now = T0 };
        var tracker = new ExtensionUpdateNoticeTracker(store, clock);
        ExtensionVersionObservation[] browsers =
        [
            new("brave", true, "1.0"), new("msedge", true, "1.0"), new("chrome", true, "1.0"),
            new("firefox", false, "1.0"), new("opera", true, "unknown"),
        ];

        // The last-shown time lies in the future (clock set back): it is taken as now, so no notice yet.
        Assert.Null(tracker.Evaluate(browsers));
        // Both future times are pulled back to now and saved. Firefox (flag false) and Opera
        // (unparseable version) get no entry, which leaves three.
        Assert.Equal(T0, store.Load().LastShownUtc);
        Assert.Equal(T0, store.Load().FirstSeenBelowUtc["chrome"]);
        Assert.Equal(3, store.Load().FirstSeenBelowUtc.Count);

        clock.Now = T0.AddDays(1);
        // A day after the clamped last-shown time, Edge wins because it was first seen earliest,
        // even though Brave comes first in the list.
        Assert.Equal("msedge", tracker.Evaluate(browsers)?.ProcessName);
    }

    [Fact]
    public void File_store_reads_a_corrupt_file_as_empty()
    {
        File.WriteAllText(FilePath, "{ corrupt");
        // A corrupt file yields the shared Empty instance itself, not a new empty state.
        Assert.Same(ExtensionUpdateNoticeState.Empty, new FileExtensionUpdateNoticeStateStore(FilePath).Load());
    }

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
