/*
 * Checks the pure formatting helpers behind the overview tab: duration text, bar fractions, and
 * the wording and sizing of dashboard rows and bars. Each assertion feeds fixed inputs and
 * compares exact text or numbers, so changing any format string breaks these checks.
 */
using TorviRo.UI.OverviewTab;

namespace TorviRo.UI.Tests;

public class OverviewFormatTests
{
    [Fact]
    public void Durations_read_in_hours_minutes_and_seconds()
    {
        // Negative seconds read as zero, and hours do not wrap at a day: 90000 s gives 25h.
        Assert.Equal(["0h 00m", "25h 00m"], new[] { -5, 90000 }.Select(OverviewFormat.FormatHm));
        Assert.Equal(["0s", "59s", "2m 5s", "1h 2m 5s"], new[] { -1, 59, 125, 3725 }.Select(OverviewFormat.FormatHms));
        // Only whole hours switch unit: 120 gives 2h, while 90 stays 90m.
        Assert.Equal(["0m", "2h", "90m"], new[] { 0, 120, 90 }.Select(OverviewFormat.FormatMinutesShort));
    }

    [Fact]
    public void Fractions_are_clamped_and_never_divide_by_zero()
    {
        Assert.Equal(0.0, OverviewFormat.FractionOfMax(5, []));
        Assert.Equal(0.0, OverviewFormat.FractionOfMax(0, [0, 0]));
        // The fraction is taken against the largest value, so 5 of 10 gives 0.5, not 5 of the sum
        // of 12.
        Assert.Equal(0.5, OverviewFormat.FractionOfMax(5, [10, 2]));
        Assert.Equal(1.0, OverviewFormat.FractionOfTotal(7, 0));
    }

    [Fact]
    public void Dashboard_rows_word_their_activity()
    {
        var blockedOnly = new DashboardAppUsageRow
        {
            Target = "game.exe", DisplayName = "Game", Seconds = 0, HasLimit = false, LimitExceeded = false, BlockedAttemptCount = 1, BarFraction = 0,
        };
        Assert.True(blockedOnly.IsBlockedOnly);
        Assert.Equal("(1 blocked try)", blockedOnly.BlockedTriesText);

        Assert.Equal(
            ["1m 5s · ⛔ 2 blocked attempts", "1m 5s", "⛔ 1 blocked attempt", "No activity recorded"],
            new[] { (2, 65), (0, 65), (1, 0), (0, 0) }.Select(c => new DashboardWebsiteRow { Domain = "a.com", BlockedCount = c.Item1, Seconds = c.Item2 }.DetailText));

        var quietHour = new DashboardHourBar { Hour = 6, Seconds = 0, HeightFraction = 0.02 };
        // A 0.02 fraction still gives a bar 3.0 high, and hour 6 carries an axis label where hour
        // 7 gets none.
        Assert.Equal((3.0, "6"), (quietHour.BarHeight, quietHour.AxisLabel));
        Assert.Equal(string.Empty, new DashboardHourBar { Hour = 7, Seconds = 0, HeightFraction = 1 }.AxisLabel);
        Assert.Equal(32.0, new DashboardDayBar { Date = new DateOnly(2025, 1, 1), Seconds = 60, IsSelectedDay = true, HeightFraction = 0.5 }.BarHeight);
    }
}
