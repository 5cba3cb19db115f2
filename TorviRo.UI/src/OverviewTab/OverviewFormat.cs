namespace TorviRo.UI.OverviewTab;

/// <summary>
/// Time/fraction formatting shared across the Overview tab: hours-and-minutes headline
/// numbers and chart bar heights. Pure data formatting, no WPF.
/// </summary>
public static class OverviewFormat
{
    /// <summary>Times read as "3h 10m"; negative input renders as "0h 00m".</summary>
    public static string FormatHm(int seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // TotalHours is used instead of Hours so whole days fold into the hour count: 90000
        // seconds gives "25h 00m". Minutes are zero-padded here.
        return $"{(int)span.TotalHours}h {span.Minutes:00}m";
    }

    /// <summary>One step finer than <see cref="FormatHm"/> — "2h 5m 12s". Zero or fewer
    /// renders as "0s"; durations under a minute show only seconds, under an hour only
    /// minutes and seconds.</summary>
    public static string FormatHms(int seconds)
    {
        int clamped = Math.Max(0, seconds);
        if (clamped < 60)
        {
            return $"{clamped}s";
        }

        var span = TimeSpan.FromSeconds(clamped);
        // Minutes are not padded here: 3725 gives "1h 2m 5s" and 125 gives "2m 5s". TotalHours
        // keeps spans of a day or more as hours.
        return clamped >= 3600
            ? $"{(int)span.TotalHours}h {span.Minutes}m {span.Seconds}s"
            : $"{span.Minutes}m {span.Seconds}s";
    }

    /// <summary>A minutes value in short form: whole hours render as "2h", anything else as
    /// whole minutes — "30m", "90m". Zero or negative renders as "0m".</summary>
    public static string FormatMinutesShort(int minutes)
    {
        int clamped = Math.Max(0, minutes);
        // 120 gives "2h" and 90 gives "90m". The "> 0" test keeps zero as "0m" rather than "0h".
        return clamped > 0 && clamped % 60 == 0 ? $"{clamped / 60}h" : $"{clamped}m";
    }

    /// <summary><paramref name="value"/>'s fraction of the largest of <paramref name="values"/>,
    /// clamped to 0.0–1.0, for chart-height scaling. Returns <c>0.0</c> on an empty list; the
    /// divisor floors at 1 so an all-zero list never divides by zero.</summary>
    public static double FractionOfMax(int value, IReadOnlyList<int> values)
        => values.Count == 0
            ? 0.0
            : Math.Clamp(
                (double)value / Math.Max(1, values.Max()),
                0.0,
                1.0);

    /// <summary><paramref name="value"/>'s fraction of <paramref name="total"/>, clamped to
    /// 0.0–1.0; <paramref name="total"/> floors at 1 so a zero total never divides by
    /// zero.</summary>
    public static double FractionOfTotal(int value, int total) => Math.Clamp(
        (double)value / Math.Max(1, total),
        0.0,
        1.0);
}
