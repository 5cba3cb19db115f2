/*
 * Runs a modal WPF dialog that enrolls this computer into an organization from a six-digit code,
 * in two service calls: a preview that names the organization, then a join. The window moves
 * between entry, confirm and success panels by toggling their Visibility. A successful preview
 * stores the code and response in fields that the join handler requires, and a refused join clears
 * both and returns to entry. Exceptions from either call become the "ERR_KAHFID_UNREACHABLE"
 * status, and MessageFor turns every status into user-facing text. RequestJoin shows the dialog
 * and reports whether the join succeeded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class PrivafenIdFleetJoinDialog : Window
{
    /// <summary>
    /// Continue is enabled only when the input holds exactly this many ASCII digits after all other
    /// characters are stripped.
    /// </summary>
    public const int CodeLength = 6;

    private readonly GuardServiceClient _client;
    private readonly string _sessionToken;
    /// <summary>
    /// When true, MessageFor uses the setup-blocking wording for the "Unavailable" status.
    /// </summary>
    private readonly bool _requiredForSetup;

    /// <summary>
    /// The code and response from the last successful preview, set together in OnContinueClick and
    /// cleared together when a join is refused; OnJoinClick does nothing unless both are present.
    /// </summary>
    private string? _previewedCode;
    private TorviRo.Common.Ipc.PreviewFleetEnrollmentResponse? _preview;

    public PrivafenIdFleetJoinDialog(
        GuardServiceClient client,
        string sessionToken,
        bool requiredForSetup = false)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _sessionToken = sessionToken ?? throw new ArgumentNullException(nameof(sessionToken));
        _requiredForSetup = requiredForSetup;
        InitializeComponent();
        // Focusing after Loaded lets the user type the code at once.
        Loaded += (_, _) => CodeInput.Focus();
    }

    /// <summary>
    /// Set only when the service answers "Ok" to a join, so it stays false after cancel, Escape or
    /// any failure.
    /// </summary>
    public bool Joined { get; private set; }

    public static bool RequestJoin(
        Window? owner,
        GuardServiceClient client,
        string sessionToken,
        bool requiredForSetup = false)
    {
        // ShowDialog blocks until the window closes, so Joined is read only after the user has
        // finished.
        var dialog = new PrivafenIdFleetJoinDialog(client, sessionToken, requiredForSetup) { Owner = owner };
        dialog.ShowDialog();
        return dialog.Joined;
    }

    /// <summary>
    /// Keeps only ASCII digits, so separators are ignored: "123-456" gives "123456", which has
    /// length 6 and enables Continue.
    /// </summary>
    private string Digits => new(CodeInput.Text.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// A null preview or an empty PersonId both count as not bound to a person.
    /// </summary>
    private bool IsPersonBound => _preview?.PersonId is { Length: > 0 };

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
        => ContinueButton.IsEnabled = Digits.Length == CodeLength;

    private void OnPersonNameChanged(object sender, TextChangedEventArgs e) => UpdateJoinEnabled();

    /// <summary>
    /// Join needs either a person bound by the code or a typed name that is not blank; a name of
    /// only spaces trims to length 0.
    /// </summary>
    private void UpdateJoinEnabled()
        => JoinButton.IsEnabled = IsPersonBound || PersonNameInput.Text.Trim().Length > 0;

    private async void OnContinueClick(object sender, RoutedEventArgs e)
    {
        var code = Digits;
        // Guards against running with a partial code if the handler fires anyway.
        if (code.Length != CodeLength)
        {
            return;
        }

        HideError();
        ContinueButton.IsEnabled = false;
        // The input is locked while the code is being checked so the code that was sent cannot be
        // edited mid-request.
        CodeInput.IsEnabled = false;

        TorviRo.Common.Ipc.PreviewFleetEnrollmentResponse preview;
        try
        {
            preview = await ProgressWindow.RunAsync(
                this,
                "Checking the code…",
                () => _client.PreviewFleetEnrollmentAsync(code, _sessionToken),
                "Finding the organization this code belongs to. Nothing is joined yet.");
        }
        catch
        {
            // Any exception from the call or the progress window is turned into a status here, so
            // it reaches the connection message instead of escaping this async void handler onto
            // the dispatcher.
            preview = new TorviRo.Common.Ipc.PreviewFleetEnrollmentResponse
            {
                Status = "ERR_KAHFID_UNREACHABLE"
            };
        }
        finally
        {
            CodeInput.IsEnabled = true;
            // Recomputed from the current text rather than forced on, so the button stays off
            // unless the code is still six digits.
            ContinueButton.IsEnabled = Digits.Length == CodeLength;
        }

        // An "Ok" with no organization name is also a failure; MessageFor("Ok") falls through to
        // the generic message.
        if (preview.Status != "Ok" || string.IsNullOrEmpty(preview.OrgName))
        {
            ShowError(MessageFor(preview.Status, _requiredForSetup));
            return;
        }

        // Saved only after a successful preview, so the join sends exactly the code that was
        // confirmed.
        _previewedCode = code;
        _preview = preview;

        ConfirmTitle.Text = $"Join {preview.OrgName}?";
        ConfirmBody.Text = IsPersonBound
            ? $"This computer will be set up for {preview.PersonName ?? "the person this code was made for"}, and {preview.OrgName} will be able to see that it belongs to them."
            : $"{preview.OrgName} will be able to see that this computer belongs to whoever you name below.";
        // The expiry is shown in local time in the short "g" format; the line collapses when the
        // preview has no expiry.
        ConfirmExpiry.Text = preview.ExpiresUtc is { } expires
            ? $"This code works until {expires.ToLocalTime():g}."
            : string.Empty;
        ConfirmExpiry.Visibility = ConfirmExpiry.Text.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Bound to a person: the claim already names them, so asking for a free-text name anyway
        // would let the adult type someone else's name by accident. Shown only when unbound.
        PersonPanel.Visibility = IsPersonBound ? Visibility.Collapsed : Visibility.Visible;
        // Clears a name left over from an earlier confirm. The explicit update below also covers
        // an already empty box, where Clear raises no TextChanged event.
        PersonNameInput.Clear();
        UpdateJoinEnabled();
        JoinButton.Content = $"Join {preview.OrgName}";

        EntryState.Visibility = Visibility.Collapsed;
        ConfirmState.Visibility = Visibility.Visible;
        // The name box gets focus only when its panel is visible.
        if (!IsPersonBound)
        {
            PersonNameInput.Focus();
        }
    }

    /// <summary>
    /// Going back keeps the stored preview; the next successful Continue overwrites it.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        HideError();
        ConfirmState.Visibility = Visibility.Collapsed;
        EntryState.Visibility = Visibility.Visible;
        CodeInput.Focus();
    }

    private async void OnJoinClick(object sender, RoutedEventArgs e)
    {
        if (_previewedCode is not { } code || _preview is null)
        {
            return;
        }

        // Bound codes send the preview's PersonName, or an empty string if it has none; unbound
        // codes send the trimmed typed name.
        var personName = IsPersonBound
            ? (_preview.PersonName ?? string.Empty)
            : PersonNameInput.Text.Trim();
        HideError();
        JoinButton.IsEnabled = false;
        PersonNameInput.IsEnabled = false;

        TorviRo.Common.Ipc.JoinFleetResponse response;
        try
        {
            var orgName = _preview.OrgName;
            var personId = _preview.PersonId;
            // Unlike the preview call, no detail text is given to the progress window.
            response = await ProgressWindow.RunAsync(
                this,
                $"Joining {orgName}…",
                () => _client.JoinFleetAsync(code, personId, personName, _sessionToken));
        }
        catch
        {
            response = new TorviRo.Common.Ipc.JoinFleetResponse
            {
                Status = "ERR_KAHFID_UNREACHABLE"
            };
        }
        finally
        {
            // JoinButton is not re-enabled here: success hides the confirm panel, and after a
            // failure a new preview re-runs UpdateJoinEnabled.
            PersonNameInput.IsEnabled = true;
        }

        if (response.Status == "Ok")
        {
            Joined = true;
            // The code is cleared so it is not left in the hidden entry box.
            CodeInput.Clear();
            SuccessText.Text = $"This PC has joined {_preview.OrgName}.";
            ConfirmState.Visibility = Visibility.Collapsed;
            SuccessState.Visibility = Visibility.Visible;
            return;
        }

        // The code, the preview and the identity choice are stale or wrong; start over from the
        // entry screen rather than letting the adult resubmit something the service just refused.
        CodeInput.Clear();
        _previewedCode = null;
        _preview = null;
        ConfirmState.Visibility = Visibility.Collapsed;
        EntryState.Visibility = Visibility.Visible;
        ShowError(MessageFor(response.Status, _requiredForSetup));
        CodeInput.Focus();
    }

    /// <summary>
    /// Only "Unavailable" depends on requiredForSetup, and two invalid-request statuses share one
    /// message. Any other status, including "Ok", gets the generic fallback.
    /// </summary>
    public static string MessageFor(string status, bool requiredForSetup = false) => status switch
    {
        "ERR_PAIRING_CODE_INVALID" => "That code wasn't recognized, or it has expired. Check it, or ask for a new one.",
        "ERR_PAIRING_CODE_EXPIRED" => "That code has expired. Ask your organization for a new one.",
        "ERR_PAIRING_PIN_EXHAUSTED" => "That code has already been used. Ask your organization for a new one.",
        "ERR_PAIRING_RATE_LIMITED" => "Too many attempts. Wait a minute, then try again.",
        "ERR_FLEET_CODE_LOCKED" => "This code has been locked after too many wrong tries. Wait 15 minutes, then try again.",
        "ERR_FLEET_SEAT_LIMIT" => "Your organization has no free seats. Ask them to free one; this code will still work afterwards.",
        "ERR_FLEET_ORG_SUSPENDED" => "This organization is suspended in Privafen ID, so it can't add computers right now.",
        "ERR_FLEET_PERSON_NOT_IN_ORG" => "The person this code was made for is no longer in the organization. Ask for a new code.",
        "ERR_PAIRING_INVALID_REQUEST" or "ERR_INVALID" => "That doesn't look like an enrollment code. It is six digits.",
        "ERR_KAHFID_UNREACHABLE" => "Couldn't reach Privafen ID. Check the internet connection, then try again.",
        "ERR_PAIRING_UNREADABLE_SUCCESS" => "Privafen ID accepted the code but its answer couldn't be read. Ask your organization for a new code and try again.",
        "Unavailable" => requiredForSetup
            ? "Joining an organization isn't available from Privafen ID right now, so setup can't finish yet. Please try again later."
            : "Joining an organization isn't available from Privafen ID yet. This PC keeps working as it is.",
        "ERR_LOCKED" => "The parental PIN session ended. Close this window and try again.",
        _ => "Privafen ID couldn't do that right now. Try again in a moment."
    };

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Collapsed rather than hidden, so the error text takes no layout space.
    /// </summary>
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private void OnDoneClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window from any panel; Joined keeps its value, so closing after a
        // success still reports true.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
