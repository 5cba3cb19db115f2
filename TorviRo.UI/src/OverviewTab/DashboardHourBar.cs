using System.Windows.Media;
using static TorviRo.UI.OverviewTab.OverviewFormat;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace TorviRo.UI.OverviewTab;

/// <summary>
/// One bar of today's usage-by-hour chart. It holds pure data plus a frozen fill brush, so
/// rendering needs no converter.
/// </summary>
public sealed class DashboardHourBar
{
    /// <summary>The tallest possible bar (the busiest hour in the window). Every other bar's
    /// height is this times <see cref="HeightFraction"/>.</summary>
    public const double MaxBarHeight = 64;

    /// <summary>The shortest any bar may render.</summary>
    private const double MinBarHeight = 3.0;

    public required int Hour { get; init; }
    /// <summary>
    /// A positive value picks the green fill, and zero picks the idle tint.
    /// </summary>
    public required int Seconds { get; init; }

    /// <summary>This bar's height as a fraction of the busiest hour in the window
    /// (0.0–1.0).</summary>
    public required double HeightFraction { get; init; }

    /// <summary>The bar's rendered height, never below <see cref="MinBarHeight"/>.</summary>
    public double BarHeight
    {
        // The 3-unit floor keeps a zero or tiny hour visible as a sliver: a fraction of 0.5 gives
        // 32, but 0.02 gives 1.28 and renders as 3.
        get => Math.Max(MinBarHeight, HeightFraction * MaxBarHeight);
    }

    /// <summary>The x-axis tick label under this bar — shown only for hours 0, 6, 12, 18 and
    /// 23, blank for every other hour, so the chart doesn't crowd 24 marks into a narrow
    /// strip.</summary>
    public string AxisLabel => Hour is 0 or 6 or 12 or 18 or 23 ? Hour.ToString() : string.Empty;

    /// <summary>A screen-reader-friendly per-bar line: the hour and its usage.</summary>
    public string AccessibilityLabel => $"{Hour:00}:00 — {FormatHm(Seconds)}";

    /// <summary>
    /// These brushes are static and shared by every bar. They are frozen because a frozen brush is
    /// read-only, can be shared across bars and threads, and needs no change tracking.
    /// </summary>
    private static readonly System.Windows.Media.Brush ActiveBrush = Freeze(0x39, 0xB6, 0x35);
    /// <summary>
    /// The first byte is the alpha, so this tint is mostly transparent over the background.
    /// </summary>
    private static readonly System.Windows.Media.Brush IdleBrush = Freeze(0x2E, 0xF6, 0xF3, 0xEB);

    /// <summary>The bar's fill — green (#39b635) for an hour with recorded usage, or a very
    /// faint translucent cream tint for an empty hour, so the full 24-hour window's shape
    /// stays visible even for hours without usage.</summary>
    public Brush FillBrush => Seconds > 0 ? ActiveBrush : IdleBrush;

    private static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing must come before the brush is stored in a static field. Any later attempt to
        // change a frozen brush throws.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Same as the RGB overload, with the alpha byte first.
    /// </summary>
    private static Brush Freeze(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// One row of the "websites used today" list: one entry per domain, carrying today's
/// focused seconds there and its blocked-attempt count.
/// </summary>
public sealed class DashboardWebsiteRow
{
    /// <summary>The domain the row names — also part of <see cref="RowAutomationId"/>.</summary>
    public required string Domain { get; init; }

    /// <summary>Blocked attempts against this domain today.</summary>
    public required int BlockedCount { get; init; }

    /// <summary>Today's focused seconds on this domain.</summary>
    public int Seconds { get; init; }

    /// <summary>The row's detail line: focused time when there is any, blocked count
    /// when there are any — or "No activity recorded" when neither applies, so every
    /// row says something instead of rendering a blank label.</summary>
    public string DetailText => Seconds > 0 && BlockedCount > 0 ? $"{FormatHms(Seconds)} · {BlockedText}" : Seconds > 0 ? FormatHms(Seconds) : BlockedCount > 0 ? BlockedText : "No activity recorded";

    /// <summary>The blocked-attempts phrase, singular or plural by the count.</summary>
    public string BlockedText =>
        BlockedCount == 1
            ? "⛔ 1 blocked attempt"
            : $"⛔ {BlockedCount} blocked attempts";

    /// <summary>The row's AutomationId, built from <see cref="Domain"/>.</summary>
    public string RowAutomationId => "DashboardWebsite_" + Domain;
}
