namespace TorviRo.UI;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorviRo.Common;
using TorviRo.Common.Ipc;
using TorviRo.UI.Services;

/// <summary>
/// One editable row in the Controls list.
/// </summary>
public sealed class BlockRule : INotifyPropertyChanged
{
    private bool _isEnabled;
    private int _maxMinutes;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// These three identify the rule and are fixed at creation, so, like ListType, they never raise
    /// PropertyChanged.
    /// </summary>
    public required string TargetType { get; init; }
    public required string TargetKey { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>"blocked" or "allowed", whichever list this rule belongs to.
    /// Init-only, set once when the rule is created - so no PropertyChanged.</summary>
    public required string ListType { get; init; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Equal values return early, so PropertyChanged fires only on a real change and a
            // binding writing back the same value raises nothing.
            if (_isEnabled == value) return;
            _isEnabled = value;
            OnPropertyChanged();
        }
    }

    /// <summary>0 means enabled with no time limit.</summary>
    public int MaxMinutes
    {
        get => _maxMinutes;
        set
        {
            if (_maxMinutes == value) return;
            _maxMinutes = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property, so each setter reports its own name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
