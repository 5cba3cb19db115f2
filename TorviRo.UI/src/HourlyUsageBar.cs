namespace TorviRo.UI;

using System.Windows.Media;

/// <summary>One of 24 bars in a day's drill-down, chronological order. Unlike
/// <see cref="DailyUsagePoint"/>, <see cref="Height"/> is required (init) rather
/// than a settable property: the caller computes it together with <see cref="FillBrush"/>
/// and <see cref="AccessibilityLabel"/>.</summary>
public sealed class HourlyUsageBar
{
    public required string Label { get; init; }

    /// <summary>Text a screen reader speaks for this bar, pre-formatted rather
    /// than left to string interpolation in the DataTemplate.</summary>
    public required string AccessibilityLabel { get; init; }
    /// <summary>
    /// Height, DurationText, FillBrush and AccessibilityLabel are derived from Seconds by the
    /// caller and never recomputed, so a different Seconds needs a new bar.
    /// </summary>
    public required int Seconds { get; init; }

    /// <summary>Pixel height, computed against the day's busiest hour so every
    /// bar in a day shares one scale.</summary>
    public required double Height { get; init; }

    /// <summary>Fill for the bar, computed once by the caller instead of a
    /// DataTemplate converter.</summary>
    public required Brush FillBrush { get; init; }

    /// <summary>Pre-formatted ("42m" / "1h 7m"), formatted once at load rather
    /// than inside the DataTemplate.</summary>
    public required string DurationText { get; init; }
}
