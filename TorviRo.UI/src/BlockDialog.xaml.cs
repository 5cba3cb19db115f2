/*
 * Shows a blocked-app window in one of three starting states, and lets a parent grant access or
 * extra time through the guard service pipe. The constructor stores the client, the shared parent
 * session and the notification, then calls RenderInitial to pick the feed, time's-up or blocked
 * state. Ask parent unlocks the session through EnsureParentSession, then reveals either the
 * allow-choice card or the limit-extension card. Allow actions go through BlockedAppAllowance, and
 * extension actions call the client directly with the session token. Both close the window on an
 * "Ok" status; otherwise they show an error and re-enable their buttons.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.WebsiteBlocking;
using TorviRo.UI.Services;

namespace TorviRo.UI;

/// <summary>
/// Modal blocked-app notification: a calm "blocked" state, a neutral "Ask parent"
/// choice card (Allow once / Allow always / Keep blocked), and the PIN gate in
/// between when the session is locked. The daily-limit-exceeded path uses a calm
/// "time's up" state instead. The dialog is constructed with a live GuardService
/// pipe client, the shared ParentSession and the notification.
/// </summary>
public partial class BlockDialog : Window
{
    private readonly GuardServiceClient _client;
    private readonly ParentSession _session;
    private readonly AppBlockedNotification _notification;
    private readonly string _displayName;
    /// <summary>
    /// A non-null value switches the dialog into short-form feed mode for both the rendered copy
    /// and the hidden ask-parent button.
    /// </summary>
    private readonly string? _feedPlatformId;

    /// <summary>
    /// Ordinary app-block entry point, which forwards to the private constructor with no feed
    /// platform.
    /// </summary>
    public BlockDialog(GuardServiceClient client, ParentSession session, AppBlockedNotification notification, string displayName)
        : this(client, session, notification, displayName, feedPlatformId: null)
    {
    }

    /// <summary>
    /// Short-form feed block: platform root is blocked (not window title). ExeName is a
    /// synthetic <c>feed:&lt;platformId&gt;</c> key; the ask-parent button is hidden.
    /// </summary>
    public BlockDialog(GuardServiceClient client, ParentSession session, string feedPlatformId)
        : this(
            client,
            session,
            new AppBlockedNotification
            {
                ExeName = FeedExeName(feedPlatformId),
                DisplayName = feedPlatformId,
                RuleOrigin = "feed",
                BlockedAtUtc = DateTimeOffset.UtcNow,
            },
            feedPlatformId,
            feedPlatformId)
    {
    }

    /// <summary>
    /// Builds the synthetic key stored as ExeName for feed blocks; for example, "abc" becomes
    /// "feed:abc".
    /// </summary>
    public static string FeedExeName(string platformId) => "feed:" + platformId;

    private BlockDialog(
        GuardServiceClient client,
        ParentSession session,
        AppBlockedNotification notification,
        string displayName,
        string? feedPlatformId)
    {
        // Null client, session or notification fail fast here, before InitializeComponent runs, so
        // no window content is built for an invalid dialog.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _notification = notification ?? throw new ArgumentNullException(nameof(notification));
        _displayName = displayName;
        _feedPlatformId = feedPlatformId;
        InitializeComponent();
        // Rendering needs the named XAML elements, so it has to follow InitializeComponent.
        RenderInitial();
    }

    /// <summary>
    /// For feed dialogs this is the "feed:" key rather than a real executable name.
    /// </summary>
    public string ExeName => _notification.ExeName;

    private void RenderInitial()
    {
        // Feed mode is checked first, so a feed dialog never shows the time's-up state even if the
        // notification carries WasLimitExceeded.
        if (_feedPlatformId is not null)
        {
            SetStatusIcon(timesUp: false);
            TitleText.Text = ShortFormFeedBlockCopy.TitleForPlatform(_feedPlatformId);
            MessageText.Text = ShortFormFeedBlockCopy.MessageForPlatform(_feedPlatformId);
            CategoryText.Text = "Blocked by policy";
            SetCategoryChipVisible(true);
            AskParentButton.Visibility = Visibility.Collapsed;
            return;
        }

        if (_notification.WasLimitExceeded)
        {
            TitleText.Text = $"Time's up for {_displayName}";
            MessageText.Text = "Available again tomorrow.";
            // Clears any category text because the chip is hidden in this state.
            CategoryText.Text = string.Empty;
            SetStatusIcon(timesUp: true);
            SetCategoryChipVisible(false);
            return;
        }

        SetStatusIcon(timesUp: false);
        TitleText.Text = $"{_displayName} is blocked";
        // A default-mode block with no category gets its own chip text instead of "Uncategorized ·
        // default mode".
        if (_notification.Category is null && _notification.RuleOrigin == "mode-default")
        {
            CategoryText.Text = "Not on the allow list";
            SetCategoryChipVisible(true);
            return;
        }

        // For example, Category "games" with origin "app" renders "Games · app rule", and a null
        // category with origin "category" renders "Uncategorized · category blocked".
        var categoryLabel = TitleCase(_notification.Category ?? "Uncategorized");
        var originLabel = OriginLabel(_notification.RuleOrigin);
        CategoryText.Text = $"{categoryLabel} · {originLabel}";
        SetCategoryChipVisible(true);
    }

    /// <summary>
    /// Uppercases only the first character and leaves the rest unchanged, so "social" becomes
    /// "Social"; a null or empty string is returned as is.
    /// </summary>
    private static string TitleCase(string value)
        => string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    private void SetStatusIcon(bool timesUp)
    {
        BlockedIcon.Visibility = timesUp ? Visibility.Collapsed : Visibility.Visible;
        TimesUpIcon.Visibility = timesUp ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetCategoryChipVisible(bool visible)
        => CategoryChip.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any origin other than "app" or "category", including "mode-default" with a known category,
    /// is labelled "default mode".
    /// </summary>
    private static string OriginLabel(string origin) => origin switch
    {
        "app" => "app rule",
        "category" => "category blocked",
        _ => "default mode",
    };

    private void OnOkClick(object sender, RoutedEventArgs e) => Close();

    private void OnAskParentClick(object sender, RoutedEventArgs e)
    {
        // While the session is unlocked the action goes straight through.
        if (EnsureParentSession(false) is null) return;
        HideError();
        InitialPanel.Visibility = Visibility.Collapsed;
        // The time's-up notice gets the extension card instead of the allow card.
        if (_notification.WasLimitExceeded)
        {
            LimitChoiceCard.Visibility = Visibility.Visible;
            return;
        }

        ChoiceCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns a live parent session token (prompting the PIN when the session
    /// is locked, or always when refresh forces a new prompt), or null when the
    /// parent cancels the PIN dialog.
    /// </summary>
    private string? EnsureParentSession(bool refresh)
    {
        // Locking first discards the current token, so a refresh always forces a new PIN prompt
        // even when the session was still unlocked.
        if (refresh)
        {
            _session.Lock();
        }

        if (!_session.IsUnlocked)
        {
            Topmost = false; // the PIN prompt must appear above this dialog
            try
            {
                // A false result and a null unlock are both treated as a cancel.
                if (!PinDialog.RequestUnlock(this, _client, out var unlock) || unlock is null)
                {
                    return null;
                }

                _session.Unlock(unlock.Token, unlock.ExpiresAtUtc);
            }
            finally
            {
                // Runs even if the PIN dialog throws, so the dialog regains its topmost state.
                Topmost = true;
            }
        }

        return _session.Token;
    }

    private async void OnAllowOnceClick(object sender, RoutedEventArgs e)
    {
        // A one-time allowance expires at the next local midnight, computed from the system clock
        // and the local time zone and passed in UTC.
        var expiresAt = LocalMidnightCalculator.NextLocalMidnightUtc(TimeProvider.System, TimeZoneInfo.Local);
        await ApplyAllowRuleAsync(expiresAt).ConfigureAwait(true);
    }

    /// <summary>
    /// A null expiry makes the allow rule permanent.
    /// </summary>
    private async void OnAllowAlwaysClick(object sender, RoutedEventArgs e)
        => await ApplyAllowRuleAsync(expiresAtUtc: null).ConfigureAwait(true);

    private void OnKeepBlockedClick(object sender, RoutedEventArgs e) => Close();

    private async void OnPlus30MinutesClick(object sender, RoutedEventArgs e)
        => await ApplyExtensionAsync(extraMinutes: 30, unlimitedToday: false).ConfigureAwait(true);

    private async void OnPlus1HourClick(object sender, RoutedEventArgs e)
        => await ApplyExtensionAsync(extraMinutes: 60, unlimitedToday: false).ConfigureAwait(true);

    private async void OnPlus2HoursClick(object sender, RoutedEventArgs e)
        => await ApplyExtensionAsync(extraMinutes: 120, unlimitedToday: false).ConfigureAwait(true);

    private async void OnUnlimitedTodayClick(object sender, RoutedEventArgs e)
        => await ApplyExtensionAsync(extraMinutes: null, unlimitedToday: true).ConfigureAwait(true);

    /// <summary>
    /// A category-origin block with a known category extends the whole category; otherwise,
    /// including category origin with a null Category, the executable name is the target.
    /// </summary>
    private (string Target, bool IsCategory) ResolveLimitTarget()
    {
        if (_notification.RuleOrigin == "category" && _notification.Category is not null)
        {
            return (_notification.Category, true);
        }

        return (_notification.ExeName, false);
    }

    private async Task ApplyExtensionAsync(int? extraMinutes, bool unlimitedToday)
    {
        // Disabling the buttons stops repeat clicks from sending a second grant while the first is
        // still in flight.
        SetLimitChoiceButtonsEnabled(false);
        HideError();
        try
        {
            var (target, isCategory) = ResolveLimitTarget();
            var response = await _client.GrantLimitExtensionAsync(
                    target,
                    isCategory,
                    extraMinutes,
                    unlimitedToday,
                    _session.Token!)
                .ConfigureAwait(true);
            switch (response.Status)
            {
                case "Ok":
                    Close();
                    return;
                default:
                    ShowError(response.Error ?? $"Could not grant the extension ({response.Status}).");
                    return;
            }
        }
        catch
        {
            // A pipe error during the ask flow leaves the dialog open with the error shown.
            ShowError("Could not reach the protection service.");
        }
        finally
        {
            // Re-enables the buttons after both failure and success, so a failed grant can be
            // retried at once.
            SetLimitChoiceButtonsEnabled(true);
        }
    }

    private void SetLimitChoiceButtonsEnabled(bool enabled)
    {
        foreach (var child in LimitChoicePanel.Children)
        {
            // Only Button children are toggled, so any other element in the panel keeps its
            // enabled state.
            if (child is System.Windows.Controls.Button button)
            {
                button.IsEnabled = enabled;
            }
        }
    }

    private async Task ApplyAllowRuleAsync(DateTimeOffset? expiresAtUtc)
    {
        SetChoiceButtonsEnabled(false);
        HideError();
        try
        {
            // The allowance gets three delegates: one reads the configuration, one applies
            // sections using a revision and token, and one supplies the token. Its refresh flag is
            // passed to EnsureParentSession, so a forced refresh locks the session and prompts for
            // the PIN again.
            var allowance = new BlockedAppAllowance(
                () => _client.GetConfigAsync(),
                (revision, sections, token) => _client.ApplySectionsAsync(revision, sections, token),
                refresh => Task.FromResult(EnsureParentSession(refresh)));
            var response = await allowance.AllowAsync(
                    _notification.ExeName,
                    _notification.Category,
                    expiresAtUtc)
                .ConfigureAwait(true);
            if (response is null)
            {
                // The parent cancelled the PIN prompt; leave the dialog up.
                return;
            }

            switch (response.Status)
            {
                // Only an "Ok" status closes the dialog; every other status keeps it open with a
                // message.
                case "Ok":
                    Close();
                    return;
                default:
                    // ERR_LOCKED and ERR_CONFLICT get fixed retry guidance; any other status uses
                    // the service's error text, or falls back to naming the status.
                    var message = response.Status switch
                    {
                        "ERR_LOCKED" => "Your PIN session ended. Try again and enter your PIN when asked.",
                        "ERR_CONFLICT" => "Settings changed while saving. Please try Allow again.",
                        _ => response.Error ?? $"Could not save the rule ({response.Status}).",
                    };
                    ShowError(message);
                    return;
            }
        }
        catch
        {
            // A pipe error during the ask flow leaves the dialog open with the error shown.
            ShowError("Could not reach the protection service.");
        }
        finally
        {
            // Restores the Allow buttons whatever the outcome, matching the disable at the start
            // of the method.
            SetChoiceButtonsEnabled(true);
        }
    }

    private void SetChoiceButtonsEnabled(bool enabled)
    {
        foreach (var child in ChoicePanel.Children)
        {
            if (child is System.Windows.Controls.Button button)
            {
                button.IsEnabled = enabled;
            }
        }
    }

    private void ShowError(string message)
    {
        // Error text replaces any earlier message instead of adding to it.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Called before each new attempt so a stale error is not shown alongside a fresh result.
    /// </summary>
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
