using System.Windows;
using WpfPoint = System.Windows.Point;

namespace TorviRo.UI;

/// <summary>
/// One plotted point on a <see cref="LineGraph"/>: its label, the duration text shown for it and its position.
/// </summary>
public sealed class LineGraphPoint
{
    /// <summary>Label of the point (e.g. "10:00").</summary>
    public required string Label { get; init; }

    /// <summary>The pre-formatted duration shown for the point (e.g. "34m").</summary>
    public required string DurationText { get; init; }

    /// <summary>Horizontal position on the drawing surface.</summary>
    public double X { get; init; }

    /// <summary>Vertical position on the drawing surface, see <see cref="X"/>.</summary>
    public double Y { get; init; }
}
