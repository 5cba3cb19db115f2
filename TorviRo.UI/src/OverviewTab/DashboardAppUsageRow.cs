/*
 * Turns one app's usage counts into values a list row can bind to: duration text, visibility flags
 * for the bar, the blocked-only text and the two chips, and automation IDs built from Target.
 */
using System.Windows;

namespace TorviRo.UI.OverviewTab;

/// <summary>One row in the Dashboard's "Top Activity" list.</summary>
public sealed class DashboardAppUsageRow
{
    public required string Target { get; init; }
    public required string DisplayName { get; init; }
    public required int Seconds { get; init; }
    public required bool HasLimit { get; init; }
    public required bool LimitExceeded { get; init; }
    public required int BlockedAttemptCount { get; init; }
    /// <summary>0.0–1.0 relative share used for the usage bar (precomputed by the VM).</summary>
    public required double BarFraction { get; init; }

    public string DurationText => OverviewFormat.FormatHms(Seconds);

    /// <summary>
    /// True when the target has no recorded time but at least one blocked attempt, so the row shows
    /// blocked-only text instead of a usage bar.
    /// </summary>
    public bool IsBlockedOnly => Seconds <= 0 && BlockedAttemptCount > 0;

    /// <summary>
    /// Only an exact count of 1 uses the singular: 1 gives "(1 blocked try)", 3 gives "(3 blocked
    /// tries)".
    /// </summary>
    public string BlockedTriesText => BlockedAttemptCount is 1 ? "(1 blocked try)" : $"({BlockedAttemptCount} blocked tries)";

    public Visibility BarVisibility => IsBlockedOnly ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BlockedOnlyTextVisibility => IsBlockedOnly ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LimitChipVisibility => HasLimit ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BlockedChipVisibility => BlockedAttemptCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Target is appended unchanged, so rows with the same Target get the same IDs.
    /// </summary>
    public string RowAutomationId => "DashboardApp_" + Target;
    public string LimitChipAutomationId => "DashboardAppLimit_" + Target;
    public string BlockedChipAutomationId => "DashboardAppBlocked_" + Target;
}
