namespace TorviRo.UI;

/// <summary>
/// Height is settable so it can be filled in after every point exists and the week's peak is known.
/// </summary>
public sealed class DailyUsagePoint
{
    public required string Label { get; init; }
    public required int Seconds { get; init; }

    /// <summary>
    /// Pixel height for the bar, computed against the week's peak so every
    /// bar in a week shares one scale.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Pre-formatted duration ("42m" / "1h 7m"), computed once at load instead
    /// of inside the DataTemplate.
    /// </summary>
    public string DurationText { get; init; } = string.Empty;
}
