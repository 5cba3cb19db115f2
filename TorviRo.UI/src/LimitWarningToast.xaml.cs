/*
 * Warns that a target (an app or, when isCategory is set, a category) has a given number of
 * minutes left today, and lets the user add 30, 60 or 120 minutes. The window sits at the
 * bottom-right of the work area and closes itself after 30 seconds unless the mouse rests over it.
 * Each button calls GrantAsync, which pauses auto-dismiss, unlocks the parent session through
 * PinDialog when it is locked, and sends the grant to the guard service with the session token. On
 * "Ok" the toast confirms and closes two seconds later; otherwise it shows an error, re-enables
 * the buttons and rearms auto-dismiss.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class LimitWarningToast : Window
{
    private readonly GuardServiceClient _client;
    private readonly ParentSession _session;
    private readonly string _target;
    private readonly bool _isCategory;
    private readonly DispatcherTimer _dismissTimer;
    /// <summary>
    /// Set while a grant is in progress so OnMouseLeave does not restart auto-dismiss partway
    /// through; only RearmAutoDismiss clears it.
    /// </summary>
    private bool _dismissSuspendedForFlow;

    private static readonly TimeSpan AutoDismissDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConfirmationDismissDelay = TimeSpan.FromSeconds(2);

    public LimitWarningToast(
        GuardServiceClient client,
        ParentSession session,
        string target,
        bool isCategory,
        int remainingMinutes,
        string bucketDisplayName)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _isCategory = isCategory;

        InitializeComponent();

        MessageText.Text = $"{remainingMinutes} minutes left for {bucketDisplayName} today";
        // Positioning waits for Loaded because ActualWidth and ActualHeight are still zero before
        // the first layout pass.
        Loaded += (_, _) => PositionBottomRight();

        _dismissTimer = new DispatcherTimer { Interval = AutoDismissDelay };
        _dismissTimer.Tick += (_, _) =>
        {
            _dismissTimer.Stop();
            Close();
        };
        _dismissTimer.Start();
    }

    private void PositionBottomRight()
    {
        var workArea = SystemParameters.WorkArea;
        // WorkArea excludes the taskbar, and the toast keeps a 16-pixel gap from its right and
        // bottom edges.
        Left = workArea.Right - ActualWidth - 16;
        Top = workArea.Bottom - ActualHeight - 16;
    }

    /// <summary>
    /// Restarting a DispatcherTimer begins a fresh interval, so leaving the toast gives another
    /// full 30 seconds.
    /// </summary>
    private void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => _dismissTimer.Stop();

    private void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dismissSuspendedForFlow)
            _dismissTimer.Start();
    }

    private async void OnPlus30Click(object sender, RoutedEventArgs e) => await GrantAsync(30).ConfigureAwait(true);

    private async void OnPlus60Click(object sender, RoutedEventArgs e) => await GrantAsync(60).ConfigureAwait(true);

    private async void OnPlus120Click(object sender, RoutedEventArgs e) => await GrantAsync(120).ConfigureAwait(true);

    private async System.Threading.Tasks.Task GrantAsync(int extraMinutes)
    {
        _dismissTimer.Stop();
        _dismissSuspendedForFlow = true;
        SetButtonsEnabled(false);
        HideStatus();

        var token = _session.Token;
        if (!_session.IsUnlocked)
        {
            // Topmost is dropped so the PIN dialog is not hidden behind the toast; the finally
            // block restores it after success, cancel or an exception.
            Topmost = false;
            try
            {
                if (!PinDialog.RequestUnlock(this, _client, out var unlock) || unlock == null)
                {
                    SetButtonsEnabled(true);
                    RearmAutoDismiss();
                    return;
                }

                // Storing the unlock in the session lets later grants skip the PIN prompt until it
                // expires.
                _session.Unlock(unlock.Token, unlock.ExpiresAtUtc);
                token = unlock.Token;
            }
            finally
            {
                Topmost = true;
            }
        }

        try
        {
            var response = await _client.GrantLimitExtensionAsync(
                _target, _isCategory, extraMinutes, unlimitedToday: false, unlockToken: token).ConfigureAwait(true);

            if (response.Status == "Ok")
            {
                ShowStatus($"{extraMinutes} minutes added");
                ButtonsGrid.Visibility = Visibility.Collapsed;
                // The flag stays set, so the auto-dismiss timer remains stopped and only this
                // two-second timer closes the toast.
                var closeTimer = new DispatcherTimer { Interval = ConfirmationDismissDelay };
                closeTimer.Tick += (_, _) =>
                {
                    closeTimer.Stop();
                    Close();
                };
                closeTimer.Start();
            }
            else
            {
                // Falls back to a message naming the status when the service returns no error
                // text.
                ShowStatus(response.Error ?? $"Could not grant the extension ({response.Status}).");
                SetButtonsEnabled(true);
                RearmAutoDismiss();
            }
        }
        catch
        {
            // Any exception from the call is reported as the service being unreachable.
            ShowStatus("Could not reach the protection service.");
            SetButtonsEnabled(true);
            RearmAutoDismiss();
        }
    }

    private void RearmAutoDismiss()
    {
        // The flag is cleared so hovering can pause and resume the timer again.
        _dismissSuspendedForFlow = false;
        _dismissTimer.Start();
    }

    private void SetButtonsEnabled(bool enabled)
    {
        Plus30Button.IsEnabled = enabled;
        Plus60Button.IsEnabled = enabled;
        Plus120Button.IsEnabled = enabled;
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void HideStatus() => StatusText.Visibility = Visibility.Collapsed;
}
