using System.Windows;
using System.Windows.Media;

namespace TorviRo.UI.OverviewTab;

/// <summary>One bar in the Dashboard 7-day trend widget, rendered as a plain
/// coloured rectangle.</summary>
public sealed class DashboardDayBar
{
    /// <summary>
    /// These brushes are static and shared by every bar. Freezing makes them read-only and usable
    /// from any thread.
    /// </summary>
    private static readonly Brush ActiveBrush = Freeze(0x39, 0xB6, 0x35);
    /// <summary>Zero-usage day — a faint translucent light tint; the day's text label still
    /// reads "0m", so it isn't visually ambiguous with a used day.</summary>
    private static readonly Brush IdleBrush = Freeze(46, 0xF6, 0xF3, 0xEB);

    public const double MaxBarHeight = 64;
    private const double MinBarHeight = 3;

    public required DateOnly Date { get; init; }
    public required int Seconds { get; init; }
    public required bool IsSelectedDay { get; init; }
    /// <summary>0.0–1.0 relative to the busiest day this week (precomputed by the VM).</summary>
    public required double HeightFraction { get; init; }

    /// <summary>
    /// MinBarHeight keeps idle days visible: a fraction of 0 gives 3, 0.5 gives 32, and 1.0 gives
    /// 64.
    /// </summary>
    public double BarHeight => Math.Max(MinBarHeight, HeightFraction * MaxBarHeight);

    /// <summary>
    /// "ddd" uses the current culture's abbreviated day names.
    /// </summary>
    public string DayLabel => Date.ToString("ddd");
    public FontWeight DayLabelWeight => IsSelectedDay ? FontWeights.Bold : FontWeights.Normal;
    public string AccessibilityLabel => $"{Date:ddd, MMM d} — {OverviewFormat.FormatHm(Seconds)}";
    public Brush FillBrush => Seconds > 0 ? ActiveBrush : IdleBrush;
    public string LabelAutomationId => $"DashboardWeekLabel_{Date:yyyy-MM-dd}";

    private static Brush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The alpha byte comes first. IdleBrush uses this overload for its translucent tint.
    /// </summary>
    private static Brush Freeze(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
