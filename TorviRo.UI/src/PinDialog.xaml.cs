using System.Windows;
using TorviRo.UI.Services;

namespace TorviRo.UI;

/// <summary>Asks the parent for the PIN and unlocks a parent session with the service.</summary>
public partial class PinDialog : Window
{
    /// <summary>The Privafen ID site, where a family parent resets the PIN.</summary>
    public const string PrivafenIdSiteUrl = "https://accounts.example/";

    private readonly GuardServiceClient _client;

    private UnlockPinSuccess? _unlock;

    private PinDialog(GuardServiceClient client)
    {
        InitializeComponent();
        _client = client;
        FamilyLinkRun.Text = PinDialogForgotPinCopy.FamilyLinkText;
        FamilyHintRun.Text = PinDialogForgotPinCopy.FamilyHintText;
        FleetForgotText.Text = PinDialogForgotPinCopy.FleetText;
        Loaded += async (_, _) =>
        {
            PinInput.Focus();
            await ShowForgotPinCopyAsync().ConfigureAwait(true);
        };
    }

    /// <summary>Shows the dialog modally; true with the session when the service accepted the PIN.</summary>
    public static bool RequestUnlock(Window owner, GuardServiceClient client, out UnlockPinSuccess? unlock)
    {
        var dialog = new PinDialog(client);
        // An owner that isn't visible is not assigned, because WPF throws when Owner is set to a
        // window that has never been shown.
        if (owner.IsVisible)
        {
            dialog.Owner = owner;
        }

        var ok = dialog.ShowDialog() == true;
        unlock = dialog._unlock;
        // True only when the dialog closed with DialogResult true and a session was captured.
        // unlock receives _unlock either way.
        return ok && unlock is not null;
    }

    private async Task ShowForgotPinCopyAsync()
    {
        try
        {
            var recovery = await _client.GetRecoveryCodeStatusAsync().ConfigureAwait(true);
            var auth = await _client.GetPrivafenIdAuthStateAsync().ConfigureAwait(true);
            // Either a fleet-mode recovery record or a fleet sign-in switches to the fleet
            // wording. Both calls must succeed, since a throw from either one leaves the family
            // wording.
            var fleet = PinDialogForgotPinCopy.IsFleetPc(recovery.LastMode) || PinDialogForgotPinCopy.IsFleet(auth.SignedIn, auth.Mode);
            FamilyForgotText.Visibility = fleet ? Visibility.Collapsed : Visibility.Visible;
            FleetForgotText.Visibility = fleet ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // Without the service the family wording stays.
        }
    }

    private async void OnUnlockClick(object sender, RoutedEventArgs e)
    {
        // Disabled during the call so a second click can't send another attempt. It is re-enabled
        // below on every path except success, which closes the dialog.
        UnlockButton.IsEnabled = false;
        try
        {
            var response = await _client.UnlockAsync(PinInput.Password).ConfigureAwait(true);
            _unlock = UnlockPinSuccess.From(response);
            if (_unlock is not null)
            {
                DialogResult = true;
                return;
            }

            // A lockout takes precedence over the attempts count. Minutes round up, so 30 seconds
            // of lockout reads "Try again in 1 minute(s)."
            ShowError(response.LockoutRemaining is { } wait
                ? $"Too many wrong PINs. Try again in {Math.Ceiling(wait.TotalMinutes)} minute(s)."
                : response.RemainingAttempts is { } left ? $"Wrong PIN. {left} attempt(s) left." : "Wrong PIN.");
        }
        catch
        {
            ShowError("Could not reach the protection service.");
        }

        // The typed PIN is cleared after every wrong or unreachable attempt.
        PinInput.Clear();
        UnlockButton.IsEnabled = true;
    }

    private void OnForgotPinClick(object sender, RoutedEventArgs e) => PrivafenIdBrowserLauncher.Open(PrivafenIdSiteUrl);

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
