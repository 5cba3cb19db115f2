/*
 * Collects the parent's lock PIN and sends it with the session token to the Service so writes to
 * Privafen ID are approved. Callers use RequestApproval, which shows the dialog modally and reads
 * Approved once it closes. Submitting checks the PIN locally with LockPinRules, then runs the
 * Service call under a progress window. The dialog then either swaps to a success panel or shows
 * the text MessageFor picks for the returned status. Any exception during the call is treated as
 * the status "Unreachable".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.UI.Services;

namespace TorviRo.UI;

/// <summary>
/// Asks for the parent's lock PIN so the Service lets changes made on this PC
/// reach Privafen ID for a limited time.
/// </summary>
public partial class PrivafenIdApproveWritesDialog : Window
{
    private readonly GuardServiceClient _client;
    private readonly string _sessionToken;
    private readonly string _childName;

    public PrivafenIdApproveWritesDialog(
        GuardServiceClient client, string sessionToken, string childName)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _sessionToken = sessionToken ?? throw new ArgumentNullException(nameof(sessionToken));
        // childName is not null-checked; MessageFor substitutes "this child" when it is null or
        // blank.
        _childName = childName;

        InitializeComponent();
        Loaded += (_, _) => LockPinInput.Focus();
    }

    /// <summary>True only when the Service accepted the PIN and is now holding
    /// writes open for this PC.</summary>
    public bool Approved { get; private set; }

    /// <summary>
    /// Shows the dialog modally and returns once it closes.
    /// </summary>
    public static bool RequestApproval(
        Window? owner, GuardServiceClient client, string sessionToken, string childName)
    {
        var dialog = new PrivafenIdApproveWritesDialog(client, sessionToken, childName) { Owner = owner };
        dialog.ShowDialog();
        // Stays false when the dialog is cancelled, closed with Escape, or the Service rejects the
        // PIN.
        return dialog.Approved;
    }

    private void OnLockPinChanged(object sender, TextChangedEventArgs e)
    {
        HideError();
        // Submit is only clickable while the typed PIN passes LockPinRules.
        SubmitButton.IsEnabled = LockPinRules.IsValid(LockPinInput.Text);
    }

    private async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        var lockPin = LockPinInput.Text;
        // Describe returns null for a valid PIN and otherwise the message to show.
        var validation = LockPinRules.Describe(lockPin);
        if (validation is not null)
        {
            ShowError(validation);
            return;
        }
        HideError();
        SetBusy(true);

        ApprovePrivafenIdWritesResponse response;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the later control updates
            // require.
            response = await ProgressWindow.RunAsync(
                this,
                "Asking Privafen ID for approval…",
                () => _client.ApprovePrivafenIdWritesAsync(lockPin, _sessionToken))
                .ConfigureAwait(true);
        }
        catch
        {
            // Any failure of the call, whatever its type, is reported to the parent as a
            // connection problem.
            response = new ApprovePrivafenIdWritesResponse { Status = "Unreachable" };
        }
        finally
        {
            // Clear the PIN from the field whatever happened.
            LockPinInput.Clear();
            // Runs after Clear, so the Submit state is worked out against the now-empty field.
            SetBusy(false);
        }

        if (response.Status == "Ok")
        {
            Approved = true;
            // The success text shows the expiry converted to local time as HH:mm, or falls back to
            // a fixed 15-minute wording when the response carries no time.
            SuccessText.Text = response.WritesUntilUtc is { } until
                ? $"Changes made on this PC will reach Privafen ID until {until.ToLocalTime():HH:mm}."
                : "Changes made on this PC will reach Privafen ID for the next 15 minutes.";
            EntryState.Visibility = Visibility.Collapsed;
            SuccessState.Visibility = Visibility.Visible;
            return;
        }
        // This path also covers "Unreachable" from the catch block.
        ShowError(MessageFor(response.Status, _childName, response.RetryAtUtc, response.Error));
    }

    /// <summary>Plain-language, actionable text per approval status.</summary>
    public static string MessageFor(
        string status, string childName, DateTimeOffset? retryAtUtc = null, string? serverReason = null)
    {
        // Only the "NotPaired" message uses the child's name.
        var child = string.IsNullOrWhiteSpace(childName) ? "this child" : childName;
        return status switch
        {
            "ERR_PAIRING_INVALID_REQUEST" =>
                string.IsNullOrWhiteSpace(serverReason)
                    ? "That PIN isn't in the right format."
                    : serverReason!,
            "InvalidLockPin" =>
                "That PIN wasn't accepted. Check the PIN you chose while pairing this PC and try again.",
            "LockedOut" => retryAtUtc is { } retry
                ? $"Too many wrong PINs. Try again after {retry.ToLocalTime():HH:mm}."
                : "Too many wrong PINs. Wait before trying again.",
            "NotPaired" =>
                $"This PC isn't fully paired to {child}'s Privafen ID yet. Pair this PC again from Settings, then try approving writes.",
            "NotEnabled" =>
                "Your Privafen ID doesn't support sending changes from a child's PC yet. Keep managing this PC's rules from your phone.",
            "RateLimited" =>
                "Too many attempts. Wait a minute, then try again.",
            "Unreachable" =>
                "Couldn't reach Privafen ID. Check the internet connection, then try again.",
            "NotNeeded" or "NotSignedIn" =>
                "This PC isn't paired as a child's device, so there is nothing to approve.",
            "ERR_LOCKED" =>
                "The parental PIN session ended. Close this window and try again.",
            _ => "Privafen ID couldn't approve this right now. Try again.",
        };
    }

    private void SetBusy(bool busy)
    {
        LockPinInput.IsEnabled = !busy;
        // Leaving the busy state re-enables Submit only if the current text is still a valid PIN.
        SubmitButton.IsEnabled = !busy && LockPinRules.IsValid(LockPinInput.Text);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private void OnDoneClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Escape closes without approving, the same as Cancel.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
