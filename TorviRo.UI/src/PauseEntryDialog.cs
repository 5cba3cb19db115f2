/*
 * Edits one pause entry, an app or a website, and hands it back through `Result` when the dialog
 * closes with a true result. The constructor sets the labels from the kind and whether an existing
 * entry was given. It also fills the installed-app picker and loads the fields of an entry being
 * edited. Save checks the target first and the daily limit second, and shows the first error while
 * leaving the dialog open. Picking an installed app fills in the target, and fills in the display
 * name only while that box is empty.
 */
using System.Windows;
using System.Windows.Controls;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.UI.Pause;

namespace TorviRo.UI;

// Add/edit dialog for an app or website entry. In Kind=App add mode it shows
// an installed-app picker above the target fields; the shared rule fields
// remain editable manually.
public partial class PauseEntryDialog : Window
{
    /// <summary>
    /// Fixed at construction. It decides which label shows and how `ValidateTarget` checks the
    /// target.
    /// </summary>
    private readonly PauseTargetKind _kind;

    /// <summary>
    /// Null unless Save passed both checks.
    /// </summary>
    public PauseEntry? Result { get; private set; }

    public PauseEntryDialog(
        PauseTargetKind kind,
        PauseEntry? existing = null,
        IReadOnlyList<AppInventoryEntryResponse>? inventory = null)
    {
        InitializeComponent();
        _kind = kind;
        var verb = existing is null ? "Add" : "Edit";
        HeadingText.Text = kind == PauseTargetKind.App ? verb + " app" : verb + " website";
        TargetLabel.Text = kind == PauseTargetKind.App
            ? "App file name (.exe)"
            : "Website (e.g. youtube.com)";

        // Picker is only offered in add mode for Kind=App when inventory is present.
        if (kind == PauseTargetKind.App && existing is null && inventory is { Count: > 0 })
        {
            PickerPanel.Visibility = Visibility.Visible;
            // Apps with a blank executable name are dropped, and the rest are sorted by display
            // name, ignoring case.
            InstalledCombo.ItemsSource = inventory
                .Where(a => !string.IsNullOrWhiteSpace(a.ExeName))
                .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(a => new InstalledChoice(a.DisplayName + " (" + a.ExeName + ")", a.ExeName!, a.DisplayName))
                .ToList();
        }

        if (existing is not null)
        {
            TargetInput.Text = existing.Target;
            // When editing, the target stays locked, so only the display name and the limit can
            // change.
            TargetInput.IsEnabled = false;
            DisplayNameInput.Text = existing.DisplayName ?? string.Empty;
            // A null limit shows as an empty box.
            LimitInput.Text = existing.DailyOpenLimit?.ToString() ?? string.Empty;
        }

        // Focus goes to the first field there is to fill: the target when adding, the limit when
        // editing.
        Loaded += (_, _) => (existing is null ? TargetInput : LimitInput).Focus();
    }

    private void OnInstalledSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InstalledCombo.SelectedItem is InstalledChoice choice)
        {
            TargetInput.Text = choice.ExeName;
            // Seed display name when the user has not typed one yet.
            if (string.IsNullOrWhiteSpace(DisplayNameInput.Text))
            {
                DisplayNameInput.Text = choice.DisplayName;
            }
        }
    }

    // Projection used only for the picker's ItemsSource.
    private sealed record InstalledChoice(string Label, string ExeName, string DisplayName);

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // `target` is used only when no error came back, which is why it is dereferenced with `!`
        // below.
        var (target, targetError) = PauseBeforeOpenModel.ValidateTarget(_kind, TargetInput.Text);
        if (targetError is not null)
        {
            ShowError(targetError);
            return;
        }

        var (limit, limitError) = PauseBeforeOpenModel.ParseLimit(LimitInput.Text);
        if (limitError is not null)
        {
            ShowError(limitError);
            return;
        }

        var name = DisplayNameInput.Text.Trim();
        Result = new PauseEntry
        {
            Kind = _kind,
            Target = target!,
            DisplayName = name.Length == 0 ? null : name,
            DailyOpenLimit = limit,
        };
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
