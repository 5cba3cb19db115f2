/*
 * Runs a WPF dialog that collects a bare .exe file name and an allow or block choice for an app
 * rule. As the parent types, locally catalogued names appear in a popup list that can be picked
 * with the mouse or the arrow, Tab and Enter keys. When nothing matches locally and the text looks
 * like a plain app name, an online lookup button is offered; it first obtains a parent session
 * through the supplied callback, then queries the guard service client. Save validates the text,
 * falling back to the local friendly-name map, and publishes ExeName and Action with DialogResult
 * true. Two flags keep programmatic text and selection changes from re-running lookups or
 * accepting suggestions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorviRo.Common.Configuration;
using TorviRo.Common.Inventory;
using TorviRo.Common.Ipc;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class AddAppRuleDialog : Window
{
    private readonly GuardServiceClient? _guardServiceClient;
    /// <summary>
    /// Catalogue projected to name pairs once at construction; stays null when no inventory is
    /// passed, and the resolver calls receive it as is.
    /// </summary>
    private readonly IReadOnlyList<(string DisplayName, string ExeName)>? _inventory;
    private readonly Func<Window, string?>? _requestParentSession;
    /// <summary>
    /// Token source of the lookup in flight; replaced per lookup and cancelled by new typing, a new
    /// lookup or closing the window.
    /// </summary>
    private CancellationTokenSource? _llmLookupCts;
    /// <summary>
    /// The list currently in the popup, kept so Tab can take the first entry when nothing is
    /// highlighted.
    /// </summary>
    private IReadOnlyList<string>? _currentSuggestions;
    private bool _suppressTextChanged;
    /// <summary>
    /// True only while the arrow keys move the highlight, so that selection change highlights
    /// instead of accepting.
    /// </summary>
    private bool _keyboardNavigatingSuggestions;

    public string ExeName { get; private set; } = string.Empty;

    /// <summary>
    /// Both results are meaningful only after DialogResult is true.
    /// </summary>
    public RuleAction Action { get; private set; } = RuleAction.Block;

    public AddAppRuleDialog(
        GuardServiceClient? guardServiceClient = null,
        IReadOnlyList<AppInventoryEntryResponse>? inventory = null,
        Func<Window, string?>? requestParentSession = null)
    {
        InitializeComponent();

        _guardServiceClient = guardServiceClient;
        _inventory = inventory?.Select(entry => (entry.DisplayName, entry.ExeName)).ToList();
        _requestParentSession = requestParentSession;
        Loaded += (_, _) => ExeNameInput.Focus();
        // Cancelling on close makes a pending lookup end at its cancellation catch or stale check
        // instead of touching the closed window.
        Closed += (_, _) => _llmLookupCts?.Cancel();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var (exeName, error) = ValidateExeName(ExeNameInput.Text);

        // A friendly name typed without ".exe" (e.g. Roblox) can still resolve to a real file name
        // via the locally catalogued name map, while the saved rule stays an .exe file name.
        if (error is not null)
        {
            var mappedExeName = FriendlyAppNameResolver.ResolveLocal(ExeNameInput.Text, _inventory);
            if (mappedExeName is not null)
            {
                (exeName, error) = ValidateExeName(mappedExeName);
            }
        }

        if (error is not null)
        {
            ShowError(error);
            return;
        }

        ExeName = exeName!;
        // IsChecked is a nullable bool, so an indeterminate radio counts as Block.
        Action = AllowRadio.IsChecked == true ? RuleAction.Allow : RuleAction.Block;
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

    // --- locally-catalogued suggestions + online lookup ---------------------------------

    private void OnExeNameInputTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged)
        {
            return;
        }

        // Every real keystroke drops the old popup, abandons any lookup and hides its status, so
        // stale results never show.
        HideSuggestions();
        _llmLookupCts?.Cancel();
        OnlineLookupStatus.Visibility = Visibility.Collapsed;

        var typed = ExeNameInput.Text;
        // Up to five candidates; one equal to the trimmed text (ignoring case) is dropped, so
        // typing "steam.exe" exactly does not suggest itself.
        var suggestions = FriendlyAppNameResolver.ResolveLocalCandidates(typed, _inventory, 5)
            .Where(candidate => !string.Equals(candidate, typed.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (suggestions.Count > 0)
        {
            OnlineLookupPanel.Visibility = Visibility.Collapsed;
            ShowSuggestions(suggestions);
            return;
        }

        // No local catalogue-name match for what's typed: offer the one-click online lookup, but only
        // when the parent appears to be typing a plain app name rather than a raw .exe file name.
        var showOnlineOption = _guardServiceClient is not null
            && _requestParentSession is not null
            && !typed.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && OnlineAppNameQuery.Normalize(typed) is not null;

        OnlineLookupPanel.Visibility = showOnlineOption ? Visibility.Visible : Visibility.Collapsed;
        // Re-enabled here because a lookup disables the button and a stale or cancelled lookup
        // returns without re-enabling it.
        OnlineLookupButton.IsEnabled = true;
    }

    private void OnExeNameInputPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With the popup closed, keys behave normally in the text box.
        if (!SuggestionsPopup.IsOpen)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveSuggestionHighlight(+1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSuggestionHighlight(-1);
                e.Handled = true;
                break;
            // Takes the highlighted item, else the first one, but leaves the key unhandled so Tab
            // still moves focus.
            case Key.Tab:
                if ((SuggestionsList.SelectedItem as string ?? _currentSuggestions?.FirstOrDefault()) is { } tabSuggestion)
                {
                    AcceptSuggestion(tabSuggestion);
                }
                break;
            // Only handled when an item is highlighted; otherwise Enter passes on untouched.
            case Key.Enter:
                if (SuggestionsList.SelectedItem is string selected)
                {
                    AcceptSuggestion(selected);
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                HideSuggestions();
                e.Handled = true;
                break;
        }
    }

    private void MoveSuggestionHighlight(int delta)
    {
        var count = SuggestionsList.Items.Count;
        if (count == 0)
        {
            return;
        }

        _keyboardNavigatingSuggestions = true;
        // With nothing highlighted, Down goes to 0 and Up to the last item; otherwise the index is
        // clamped, e.g. Down at index 2 of 3 items stays at 2.
        var next = SuggestionsList.SelectedIndex < 0
            ? (delta > 0 ? 0 : count - 1)
            : Math.Clamp(SuggestionsList.SelectedIndex + delta, 0, count - 1);
        SuggestionsList.SelectedIndex = next;
        SuggestionsList.ScrollIntoView(SuggestionsList.Items[next]!);
        _keyboardNavigatingSuggestions = false;
    }

    private async void OnLookUpOnlineClick(object sender, RoutedEventArgs e)
    {
        var query = ExeNameInput.Text.Trim();
        // Rechecked because the text may have changed since the button was shown.
        if (_guardServiceClient is null || _requestParentSession is null || OnlineAppNameQuery.Normalize(query) is null)
        {
            return;
        }

        var parentSession = _requestParentSession(this);
        if (parentSession is null)
        {
            // User cancelled the PIN prompt -- leave the button as-is and keep typing.
            return;
        }

        // Only the newest lookup keeps a live token; an earlier one sees cancellation and quits.
        _llmLookupCts?.Cancel();
        var cts = new CancellationTokenSource();
        _llmLookupCts = cts;

        OnlineLookupButton.IsEnabled = false;
        ShowOnlineLookupStatus("Looking it up…");

        ResolveAppNameResponse response;
        try
        {
            response = await _guardServiceClient.ResolveAppNameAsync(query, parentSession, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled lookups leave the UI alone; the button is re-enabled by the next text
            // change.
            return;
        }
        catch
        {
            // Any other failure is shown to the parent as an ordinary no-match result.
            response = new ResolveAppNameResponse(null);
        }

        // Ordinal comparison, so even a change in letter case since the query counts as stale.
        if (cts.IsCancellationRequested || !string.Equals(ExeNameInput.Text.Trim(), query, StringComparison.Ordinal))
        {
            // Stale: the parent kept typing while the lookup was in flight -- never auto-overwrite what
            // they've since typed.
            return;
        }

        OnlineLookupButton.IsEnabled = true;

        if (response.ExeName is null)
        {
            ShowOnlineLookupStatus("No match found online. Check Task Manager's Details tab for the file name.");
            return;
        }

        OnlineLookupStatus.Visibility = Visibility.Collapsed;
        // The online result is only offered as a suggestion; nothing is filled in until the parent
        // accepts it.
        ShowSuggestions([response.ExeName]);
    }

    private void ShowOnlineLookupStatus(string message)
    {
        OnlineLookupStatus.Text = message;
        OnlineLookupStatus.Visibility = Visibility.Visible;
    }

    private void OnSuggestionsListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mouse selection accepts at once; keyboard movement only highlights, and Enter or Tab
        // accept.
        if (_keyboardNavigatingSuggestions)
        {
            return;
        }

        if (SuggestionsList.SelectedItem is string selected)
        {
            AcceptSuggestion(selected);
            // Focus returns to the text box after a mouse pick so typing or Save can continue.
            ExeNameInput.Focus();
        }
    }

    // Fills the input with the suggestion's exe name -- never auto-ticks "Allow" (that selection is always
    // the parent's own action). The fill-in is guarded with _suppressTextChanged so it doesn't re-run
    // the suggestion lookup.
    private void AcceptSuggestion(string exeName)
    {
        _suppressTextChanged = true;
        ExeNameInput.Text = exeName;
        // Caret at the end so further typing appends to the accepted name.
        ExeNameInput.CaretIndex = exeName.Length;
        _suppressTextChanged = false;
        HideSuggestions();
        OnlineLookupPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowSuggestions(IReadOnlyList<string> exeNames)
    {
        _currentSuggestions = exeNames;
        SuggestionsList.ItemsSource = exeNames;
        // Cleared so no item starts highlighted; the resulting null selection is ignored by the
        // selection handler.
        SuggestionsList.SelectedIndex = -1;
        // An empty list leaves the popup closed.
        SuggestionsPopup.IsOpen = exeNames.Count > 0;
    }

    private void HideSuggestions()
    {
        _currentSuggestions = null;
        SuggestionsPopup.IsOpen = false;
        SuggestionsList.ItemsSource = null;
    }

    /// <summary>
    /// Checks run in order: empty, path separators, missing .exe extension, invalid file-name
    /// characters; for example "C:\games\x.exe" fails at the separator check before the others run,
    /// and a valid input is returned trimmed.
    /// </summary>
    private static (string? ExeName, string? Error) ValidateExeName(string? input)
    {
        var trimmed = (input ?? string.Empty).Trim();

        if (trimmed.Length == 0)
        {
            return (null, "Enter the app's .exe file name.");
        }

        if (trimmed.IndexOfAny(new[] { '\\', '/' }) >= 0)
        {
            return (null, "Enter just the file name (e.g. steam.exe), not a full path.");
        }

        if (!trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return (null, "App name must end with .exe (e.g. steam.exe).");
        }

        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return (null, "That's not a valid file name.");
        }

        return (trimmed, null);
    }
}
