using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.UI.Onboarding;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class OnboardingWindow : Window
{
    private async void OnPrivafenBrowserTimerTick(object? sender, EventArgs e)
    {
        try {
            await RefreshPrivafenBrowserInstalledAsync().ConfigureAwait(true);
        } catch {
            // Detection is best-effort; the step still offers the download link if it never resolves.
        }
    }

    /// <summary>
    /// Re-detects whether the Privafen Browser is present, and re-renders the step only on a transition.
    /// Off the UI thread because registry enumeration is blocking.
    /// </summary>
    private async Task RefreshPrivafenBrowserInstalledAsync()
    {
        // Timer ticks can land while a slow inventory scan is still running; skipping here keeps
        // scans from stacking up.
        if (_privafenBrowserRefreshing) {
            return;
        }

        _privafenBrowserRefreshing = true;
        try {
            // The scan runs on the thread pool. ConfigureAwait(true) brings the rest of the method
            // back to the UI thread, which the field and control updates below need.
            bool installed = await Task.Run(() => InstalledBrowserInventory.Discover()
                .Any(b => string.Equals(b.ProcessName, "privafen", StringComparison.OrdinalIgnoreCase)))
                .ConfigureAwait(true);
            // The user may have left this step while the scan ran, so a result for a step no
            // longer shown is dropped.
            if (_machine.CurrentStep != OnboardingStep.PrivafenBrowser) {
                return;
            }

            // Only a change between not installed and installed re-renders. A tick with the same
            // answer leaves the panels as they are.
            if (installed == _privafenBrowserInstalled) {
                return;
            }

            _privafenBrowserInstalled = installed;
            RenderPrivafenBrowserStep();
        } finally {
            // This is reset in finally, so a scan that throws doesn't block every later tick. The
            // exception itself goes to the tick handler's catch.
            _privafenBrowserRefreshing = false;
        }
    }

    private void RenderPrivafenBrowserStep()
    {
        PrivafenBrowserInstalledPanel.Visibility = _privafenBrowserInstalled ? Visibility.Visible : Visibility.Collapsed;
        // Once installed, demote the download to a small secondary link instead of leaving the child
        // staring at a big orange "Download" CTA for something already done.
        PrivafenBrowserDownloadButton.Visibility = _privafenBrowserInstalled ? Visibility.Collapsed : Visibility.Visible;
        // The confirmation belongs on success, so clear it once there is nothing left to download.
        if (_privafenBrowserInstalled) {
            PrivafenBrowserOpenedPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void OnPrivafenBrowserDownloadClick(object sender, RoutedEventArgs e)
    {
        PrivafenIdBrowserLauncher.Open(PrivafenBrowserDownloadUrl);
        // This confirmation stays until a later scan reports the browser installed.
        PrivafenBrowserOpenedPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// When only Privafen ID is being set up, linking isn't required. This changes the wording of
    /// failure messages.
    /// </summary>
    private bool RequiredForSetup => !_machine.IsPrivafenIdOnly;

    private void OnPrivafenIdModeDedicatedClick(object sender, RoutedEventArgs e)
        => ChoosePrivafenIdMode(PrivafenIdDeviceMode.DedicatedChild);

    private void OnPrivafenIdModeSharedClick(object sender, RoutedEventArgs e)
        => ChoosePrivafenIdMode(PrivafenIdDeviceMode.Shared);

    private void OnPrivafenIdModeFleetClick(object sender, RoutedEventArgs e)
        => ChoosePrivafenIdMode(PrivafenIdDeviceMode.Fleet);

    private void ChoosePrivafenIdMode(PrivafenIdDeviceMode mode)
    {
        // Once linked, the role can't change, even if a click gets through before the buttons
        // disable.
        if (_machine.PrivafenIdPaired) {
            return;
        }

        // Choosing the same role again keeps the current code and fleet preview.
        if (_machine.PrivafenIdMode != mode) {
            // Switching ownership mode abandons any in-flight code and any prepared child details so a
            // decline can't leave a stale 6-digit code pointing at the wrong kind of link.
            AbandonPrivafenIdCode();
            ResetFleetPreview();
            HidePrivafenIdError();
        }

        // The role is set after the abandon. EndPrivafenIdCode re-renders the Privafen ID step, which does
        // nothing unless that step is current.
        _machine.PrivafenIdMode = mode;
        RenderDeviceUserStep();
        RenderFooter();
    }

    /// <summary>
    /// The device-role slide. Its one job is the biggest fork in the flow: is this computer the
    /// child's own, or does the child share it with a parent? Once the device is linked the choice
    /// is locked.
    /// </summary>
    private void RenderDeviceUserStep()
    {
        PrivafenIdDeviceMode? mode = _machine.PrivafenIdMode;
        // At most one role button carries the "Selected" tag. With no role chosen, none does.
        PrivafenIdModeDedicatedButton.Tag = mode == PrivafenIdDeviceMode.DedicatedChild ? "Selected" : null;
        PrivafenIdModeSharedButton.Tag = mode == PrivafenIdDeviceMode.Shared ? "Selected" : null;
        PrivafenIdModeFleetButton.Tag = mode == PrivafenIdDeviceMode.Fleet ? "Selected" : null;

        bool locked = _machine.PrivafenIdPaired;
        PrivafenIdModeDedicatedButton.IsEnabled = !locked;
        PrivafenIdModeSharedButton.IsEnabled = !locked;
        PrivafenIdModeFleetButton.IsEnabled = !locked;
        DeviceUserLockedText.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Goes back to the device-role step so the ownership role can be changed, as long as nothing
    /// is in progress and the device isn't linked yet.
    /// </summary>
    private void OnPrivafenIdWizardChangeModeClick(object sender, RoutedEventArgs e)
    {
        // The role can't be changed while a request is running or after the device is linked.
        if (_privafenIdBusy || _machine.PrivafenIdPaired) {
            return;
        }

        _machine.GoTo(OnboardingStep.DeviceUser);
        Render();
    }

    /// <summary>
    /// Renders the Privafen ID step. It shows one of these views of the same card:
    /// <list type="bullet">
    /// <item>Not yet linked — the details form (child name and device lock PIN for a child device,
    /// plus the device name) with "Get my code".</item>
    /// <item>Waiting for approval — a 6-digit code, the URL to type it at, a countdown, and what to
    /// choose once the browser gets there.</item>
    /// <item>Linked — a short confirmation naming the child or organization and the device.</item>
    /// <item>Fleet join — the claim-code entry, then the confirmation of who to join as.</item>
    /// </list>
    /// </summary>
    private void RenderPrivafenIdStep()
    {
        // This also runs from timer ticks, field edits and busy changes, so it has to do nothing
        // while another step is shown.
        if (_machine.CurrentStep != OnboardingStep.PrivafenId) {
            return;
        }

        RenderFooter();

        PrivafenIdDeviceMode? mode = _machine.PrivafenIdMode;
        bool paired = _machine.PrivafenIdPaired;
        bool fleet = mode == PrivafenIdDeviceMode.Fleet;
        // The code view and the details form rule each other out by whether a code exists. Fleet
        // never gets either. With no role chosen, only the recap shows.
        bool awaitingCode = !paired && !fleet && _privafenIdCode is not null;
        bool child = !paired && !fleet && _privafenIdCode is null && mode.HasValue;

        // A compact, read-only recap of the role chosen on the device step.
        PrivafenIdWizardModeSummary.Text = mode switch {
            PrivafenIdDeviceMode.DedicatedChild => "Only your child uses this computer.",
            PrivafenIdDeviceMode.Shared => "You and your child both use this computer.",
            PrivafenIdDeviceMode.Fleet => "A school or organization manages this computer.",
            _ => "Choose who uses this computer first."
        };
        PrivafenIdWizardModeGlyph.Text = mode switch {
            PrivafenIdDeviceMode.Shared => "\uE716",
            PrivafenIdDeviceMode.Fleet => "\uE821",
            _ => "\uE77B"
        };
        PrivafenIdWizardChangeModeButton.Visibility = _machine.PrivafenIdPaired ? Visibility.Collapsed : Visibility.Visible;
        PrivafenIdWizardChangeModeButton.IsEnabled = !_privafenIdBusy;

        // The name is seeded once, so later re-renders don't overwrite a name the parent has
        // typed.
        if (!_privafenIdDeviceNameSeeded) {
            // Default to the machine's own name so there's a sensible value to start from.
            _privafenIdDeviceNameSeeded = true;
            PrivafenIdWizardDeviceNameBox.Text = Environment.MachineName;
        }

        PrivafenIdWizardDetailsPanel.Visibility = child
            ? Visibility.Visible
            : Visibility.Collapsed;
        PrivafenIdWizardCodePanel.Visibility = awaitingCode ? Visibility.Visible : Visibility.Collapsed;
        PrivafenIdWizardFleetPanel.Visibility = !paired && fleet ? Visibility.Visible : Visibility.Collapsed;
        PrivafenIdWizardPairedPanel.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        // The mode recap hides while a code is on screen.
        PrivafenIdWizardModeRecap.Visibility = awaitingCode ? Visibility.Collapsed : Visibility.Visible;

        if (paired) {
            PrivafenIdWizardBusyPanel.Visibility = Visibility.Collapsed;
            HidePrivafenIdError();

            // An empty saved device name falls back to the machine name in the confirmation.
            string deviceName = string.IsNullOrWhiteSpace(_machine.PrivafenIdDeviceName)
                ? Environment.MachineName
                : _machine.PrivafenIdDeviceName;
            PrivafenIdWizardPairedDetail.Text = mode switch {
                PrivafenIdDeviceMode.Shared =>
                    $"Your Privafen ID is now linked to this computer ({deviceName}).",
                PrivafenIdDeviceMode.Fleet =>
                    $"This computer ({deviceName}) has joined " +
                    $"{(string.IsNullOrWhiteSpace(_machine.PrivafenIdChildName) ? "your organization" : _machine.PrivafenIdChildName)}. Its rules will be added once setup finishes.",
                _ => (string.IsNullOrWhiteSpace(_machine.PrivafenIdChildName)
                        ? "Your child's"
                        : _machine.PrivafenIdChildName + "'s") +
                    $" Privafen ID is now linked to this computer ({deviceName})."
            };
            ScrollIntoView(PrivafenIdWizardPairedPanel);
            return;
        }

        if (child) {
            bool childMode = mode == PrivafenIdDeviceMode.DedicatedChild;
            PrivafenIdWizardChildSection.Visibility = childMode ? Visibility.Visible : Visibility.Collapsed;
            // Details lock while a request runs, so what was sent matches what is on screen.
            SetPrivafenIdDetailsEnabled(!_privafenIdBusy);

            string? missing = DescribeMissingPrivafenIdDetails();
            // The hint line does double duty. It names the first missing detail, or says what
            // happens next once nothing is missing.
            PrivafenIdWizardPairButton.IsEnabled = !_privafenIdBusy && missing == null;
            PrivafenIdWizardPairHint.Text = missing
                ?? "Next, you'll get a 6-digit code to enter on the Privafen ID website, signed in with your own account — on your phone or on this computer.";
        }

        if (fleet) {
            bool preview = _fleetPreview is not null;
            PrivafenIdWizardFleetEntryPanel.Visibility = preview ? Visibility.Collapsed : Visibility.Visible;
            PrivafenIdWizardFleetConfirmPanel.Visibility = preview ? Visibility.Visible : Visibility.Collapsed;
            PrivafenIdWizardFleetCodeBox.IsEnabled = !_privafenIdBusy;
            // Only digits count toward the six, so a pasted "384-921" enables Continue.
            PrivafenIdWizardFleetContinueButton.IsEnabled = !_privafenIdBusy && FleetDigits.Length == PrivafenIdFleetJoinDialog.CodeLength;
            PrivafenIdWizardFleetPersonNameBox.IsEnabled = !_privafenIdBusy;
            // Joining needs either a person already named by the preview or a typed, non-blank
            // name.
            PrivafenIdWizardFleetJoinButton.IsEnabled =
                !_privafenIdBusy && (IsFleetPersonBound || PrivafenIdWizardFleetPersonNameBox.Text.Trim().Length > 0);
        }
    }

    /// <summary>
    /// The plain-English description of what's still missing (or null when everything's there).
    /// </summary>
    private string? DescribeMissingPrivafenIdDetails()
    {
        // Name and PIN are required only for a child's own device. The other roles need just a
        // device name.
        if (_machine.PrivafenIdMode == PrivafenIdDeviceMode.DedicatedChild) {
            if (PrivafenIdWizardChildNameBox.Text.Trim().Length == 0) {
                return "Enter your child's name to continue.";
            }

            string pin = PrivafenIdWizardLockPinBox.Password;
            string? pinProblem = LockPinRules.Describe(pin);
            if (pinProblem != null) {
                // An empty PIN gets the range wording instead of the rule's own message, so the
                // first prompt reads as an instruction.
                return pin.Length == 0
                    ? "Choose a device lock PIN of 6 to 10 digits."
                    : pinProblem;
            }

            // The confirmation is only compared once the PIN itself passes the rules.
            if (pin != PrivafenIdWizardLockPinConfirmBox.Password) {
                return "Type the same device lock PIN twice.";
            }
        }

        return PrivafenIdWizardDeviceNameBox.Text.Trim().Length == 0
            ? "Enter a name for this computer."
            : null;
    }

    private void SetPrivafenIdDetailsEnabled(bool enabled)
    {
        PrivafenIdWizardChildNameBox.IsEnabled = enabled;
        PrivafenIdWizardLockPinBox.IsEnabled = enabled;
        PrivafenIdWizardLockPinConfirmBox.IsEnabled = enabled;
        PrivafenIdWizardDeviceNameBox.IsEnabled = enabled;
    }

    private void SetPrivafenIdBusy(string? message)
    {
        // Busy is derived from the message. A null message clears it.
        _privafenIdBusy = message != null;
        PrivafenIdWizardBusyText.Text = message ?? string.Empty;
        PrivafenIdWizardBusyPanel.Visibility = _privafenIdBusy ? Visibility.Visible : Visibility.Collapsed;
        // Re-render so the enabled states follow the busy flag.
        RenderPrivafenIdStep();
    }

    private void ShowPrivafenIdError(string message)
    {
        PrivafenIdWizardError.Text = message;
        PrivafenIdWizardError.Visibility = Visibility.Visible;
        ScrollIntoView(PrivafenIdWizardError);
    }

    private void HidePrivafenIdError()
    {
        PrivafenIdWizardError.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs <paramref name="work"/> while showing either a modal progress dialog or the step's
    /// inline busy text (Privafen Id), and clears the indicator once it finishes.
    /// </summary>
    private async Task<T> RunBusyAsync<T>(string message, bool inline, Func<Task<T>> work)
    {
        if (!inline) {
            // The modal path never touches _privafenIdBusy or the inline busy text.
            return await ProgressWindow.RunAsync(this, message, work).ConfigureAwait(true);
        }

        // Inline calls can nest. The outer call's message is restored afterwards instead of being
        // cleared, so the step stays busy until the outermost call ends.
        string? previous = _privafenIdBusy ? PrivafenIdWizardBusyText.Text : null;
        SetPrivafenIdBusy(message);
        try {
            return await work().ConfigureAwait(true);
        } finally {
            SetPrivafenIdBusy(previous);
        }
    }

    private void OnPrivafenIdWizardFieldChanged(object sender, RoutedEventArgs e)
    {
        // _isRendering suppresses this while the code itself edits the fields. Without it,
        // clearing the PIN boxes would hide an error that was just shown.
        if (_isRendering || _machine.CurrentStep != OnboardingStep.PrivafenId) {
            return;
        }

        HidePrivafenIdError();
        RenderPrivafenIdStep();
    }

    /// <summary>
    /// Digits-only PIN boxes stay digits-only: PasswordBox has no built-in number restriction, and
    /// the rules say the PIN is "numbers only, 6 to 10 digits".
    /// </summary>
    private void OnDigitsOnlyPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = e.Text.Length == 0 || e.Text.Any(c => !char.IsAsciiDigit(c));
    }

    private async void OnPrivafenIdWizardPairClick(object sender, RoutedEventArgs e)
    {
        // These are checked again because the click can arrive before the button's enabled state
        // catches up. Fleet mode never asks for a code here.
        if (_privafenIdBusy || _machine.PrivafenIdMode is not { } mode ||
            (mode == PrivafenIdDeviceMode.Fleet || DescribeMissingPrivafenIdDetails() != null)) {
            return;
        }

        bool childMode = mode == PrivafenIdDeviceMode.DedicatedChild;
        // Values are captured before any await, so edits made during the calls don't change what
        // gets sent. Outside child mode, name and PIN go out empty.
        string childName = childMode ? PrivafenIdWizardChildNameBox.Text.Trim() : string.Empty;
        string lockPin = childMode ? PrivafenIdWizardLockPinBox.Password : string.Empty;
        string deviceName = PrivafenIdWizardDeviceNameBox.Text.Trim();
        HidePrivafenIdError();

        try {
            // Without a session token the pairing call is never made.
            string? sessionToken = await EnsureSessionTokenAsync(inline: true).ConfigureAwait(true);
            if (sessionToken is null) {
                ShowPrivafenIdError("Couldn't check your PIN. Please try again.");
                return;
            }

            BeginPrivafenIdPairingResponse response = await this.RunBusyAsync(
                    "Getting your code…",
                    inline: true,
                    work: () => _client.BeginPrivafenIdPairingAsync(sessionToken, mode, childName, lockPin, deviceName))
                .ConfigureAwait(true);

            // A stale session token gets one refresh and retry.
            if (response.Status == "ERR_LOCKED" && await TryRefreshSessionTokenAsync(inline: true).ConfigureAwait(true) is { } refreshed) {
                // There is only one retry. If the refresh yields nothing, the original ERR_LOCKED
                // falls through to the error below.
                response = await this.RunBusyAsync(
                        "Getting your code…",
                        inline: true,
                        work: () => _client.BeginPrivafenIdPairingAsync(refreshed, mode, childName, lockPin, deviceName))
                    .ConfigureAwait(true);
            }

            // An "Ok" missing its code or URL still counts as a failure, because the code view
            // can't be shown without both.
            if (response.Status != "Ok" || response.Code is null || response.VerificationUrl is null) {
                ShowPrivafenIdError(response.Status == "ERR_LOCKED"
                    ? "Your PIN session ended. Press Get my code to try again."
                    : PrivafenIdPairingMessages.ForBeginFailure(response.Status, RequiredForSetup));
                return;
            }

            // The name is kept as it was at submission, since the box can change before pairing
            // finishes. It is copied to the machine on success.
            _privafenIdSubmittedDeviceName = deviceName;
            // If the service gives no expiry, the code is assumed to last five minutes from now.
            EnterPrivafenIdCodeState(
                response.Code,
                response.VerificationUrl,
                response.ExpiresUtc ?? DateTimeOffset.UtcNow.AddMinutes(5),
                response.IntervalSeconds);
        } catch {
            // This also catches failures from getting or refreshing the session token.
            ShowPrivafenIdError(RequiredForSetup
                ? "Could not reach the protection service. Try again — setup can't finish until this computer is connected to Privafen ID."
                : "Could not reach the protection service. Try again in a moment.");
        } finally {
            // Lock PINs are for the one pairing they protect: forget them once the call has them.
            bool wasRendering = _isRendering;
            // Suppresses the field-change handler, so clearing the PIN boxes keeps any error just
            // shown.
            _isRendering = true;
            try {
                // This runs on every outcome, including the early returns. A retry always needs
                // the PIN typed again.
                PrivafenIdWizardLockPinBox.Clear();
                PrivafenIdWizardLockPinConfirmBox.Clear();
            } finally {
                _isRendering = wasRendering;
            }

            // Re-render after clearing, so the button and hint reflect the now-missing PIN.
            RenderPrivafenIdStep();
        }
    }

    private void EnterPrivafenIdCodeState(string code, string verificationUrl, DateTimeOffset expiresUtc, int intervalSeconds)
    {
        _privafenIdCode = code;
        _privafenIdVerificationUrl = verificationUrl;
        _privafenIdCodeExpiresUtc = expiresUtc;
        // The timer ticks once a second, so polling is counted in whole seconds. An interval of 0
        // or less polls every tick, and 5 polls every fifth tick.
        _privafenIdPollInterval = TimeSpan.FromSeconds(Math.Max(1, intervalSeconds));
        // The counter resets, so the first poll comes a full interval after the code appears.
        _privafenIdSinceLastPoll = TimeSpan.Zero;

        PrivafenIdWizardCodeBox.Text = FormatCode(code);
        // The address is shown as readable text too, so it can be typed wherever the browser
        // doesn't open on its own.
        string display = DisplayUrl(verificationUrl);
        PrivafenIdWizardCodeUrlBox.Text = display;
        PrivafenIdWizardOpenBrowserButton.Content = new TextBlock { Text = display, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(PrivafenIdWizardOpenBrowserButton, "Open " + display);
        // In the shared mode the child's name is ignored by the instruction.
        PrivafenIdWizardCodeInstruction.Text = CodeInstructionFor(_machine.PrivafenIdMode, PrivafenIdWizardChildNameBox.Text.Trim());
        PrivafenIdWizardCodeStatus.Text = "Waiting for you to enter the code…";
        // The countdown is filled in at once rather than a second later on the first tick.
        UpdatePrivafenIdCountdown();
        StartPrivafenIdCodeTimer();
        RenderPrivafenIdStep();
        ContentScroller.ScrollToTop();
    }

    /// <summary>"384921" → "384 921" — the way the website prints it, so the child reads the same
    /// shape of digits in both places.</summary>
    public static string FormatCode(string code)
        => code.Length == 6 && code.All(char.IsAsciiDigit) ? code[..3] + " " + code[3..] : code;

    /// <summary>
    /// How the sign-in address reads on screen: without the scheme, since a child typing it into
    /// Google would get an ordinary search result rather than Privafen ID.
    /// </summary>
    public static string DisplayUrl(string url)
    {
        string display = url.Trim();
        foreach (string scheme in new[] { "https://", "http://" }) {
            if (display.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) {
                display = display[scheme.Length..];
                break;
            }
        }

        // All trailing slashes go. One known address is then swapped for its shorter spelling,
        // ignoring case.
        display = display.TrimEnd('/');
        return string.Equals(display, "id.privafen.co/join", StringComparison.OrdinalIgnoreCase) ? "privafen.co/join" : display;
    }

    /// <summary>
    /// Child mode confirms their name on the page; Shared/Parent mode asks who it's linking to.
    /// Picking the wrong one creates the wrong child identity, so this wording has to stay scripted
    /// rather than improvised.
    /// </summary>
    internal static string CodeInstructionFor(PrivafenIdDeviceMode? mode, string? childName = null)
        => mode == PrivafenIdDeviceMode.Shared
            ? "Then choose \"Shared / parent device\" — this computer is used by you and your child, so it links to your Privafen ID."
            : "Then choose \"Child device\" — this computer is only for " +
              $"{(string.IsNullOrWhiteSpace(childName) ? "your child" : childName.Trim())}, so it links to {(string.IsNullOrWhiteSpace(childName) ? "your child" : childName.Trim())}'s Privafen ID.";

    private void UpdatePrivafenIdCountdown()
    {
        TimeSpan remaining = _privafenIdCodeExpiresUtc - DateTimeOffset.UtcNow;
        // Minutes are truncated and seconds padded, so 4 minutes 5 seconds reads "4:05". At zero
        // or below it reads as expired.
        PrivafenIdWizardCodeCountdown.Text = remaining > TimeSpan.Zero
            ? $"Works for {(int)remaining.TotalMinutes}:{remaining.Seconds:D2}. The same code works on your phone or on this computer."
            : "This code has expired.";
    }

    private void StartPrivafenIdCodeTimer()
    {
        // Stopping first means a second start never leaves two timers polling.
        StopPrivafenIdCodeTimer();
        _privafenIdCodeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _privafenIdCodeTimer.Tick += OnPrivafenIdCodeTimerTick;
        _privafenIdCodeTimer.Start();
    }

    private void StopPrivafenIdCodeTimer()
    {
        if (_privafenIdCodeTimer is null) {
            return;
        }

        _privafenIdCodeTimer.Stop();
        // Unhooking the handler lets the stopped timer be dropped without keeping this window's
        // handler attached.
        _privafenIdCodeTimer.Tick -= OnPrivafenIdCodeTimerTick;
        _privafenIdCodeTimer = null;
    }

    private async void OnPrivafenIdCodeTimerTick(object? sender, EventArgs e)
    {
        try {
            await OnPrivafenIdCodeTimerTickCoreAsync().ConfigureAwait(true);
        } catch {
            // The countdown is cosmetic — an unexpected failure can't be allowed to escape an async
            // void handler and take the whole wizard down.
        }
    }

    private async Task OnPrivafenIdCodeTimerTickCoreAsync()
    {
        // A tick that arrives after the code has ended stops the timer instead of polling.
        if (_privafenIdCode is null) {
            StopPrivafenIdCodeTimer();
            return;
        }

        UpdatePrivafenIdCountdown();
        // Expiry is checked locally before any poll. The service isn't asked to cancel a code that
        // has already lapsed.
        if (DateTimeOffset.UtcNow >= _privafenIdCodeExpiresUtc) {
            EndPrivafenIdCode(cancelInService: false);
            ShowPrivafenIdError("That code expired. Press Get my code for a new one.");
            return;
        }

        _privafenIdSinceLastPoll += TimeSpan.FromSeconds(1);
        // While a poll is in flight, ticks keep counting but never start a second one.
        if (_privafenIdSinceLastPoll < _privafenIdPollInterval || _privafenIdPolling) {
            return;
        }

        _privafenIdSinceLastPoll = TimeSpan.Zero;
        _privafenIdPolling = true;
        try {
            GetPrivafenIdPairingStatusResponse response;
            try {
                response = await _client.GetPrivafenIdPairingStatusAsync().ConfigureAwait(true);
            } catch {
                // A missed poll just retries next tick — only give-up states end the flow below.
                return;
            }

            // The code may have been cancelled or expired while the poll was awaited. A response
            // for it is then ignored.
            if (_privafenIdCode is null) {
                return;
            }

            // Any other state leaves the screen unchanged until the next poll.
            switch (response.State) {
                case "Approved":
                    // The browser has the code; the service is finishing the link. Just say so.
                    PrivafenIdWizardCodeStatus.Text = "Approved — finishing up…";
                    break;
                case "Paired":
                    await OnPrivafenIdPairedAsync().ConfigureAwait(true);
                    break;
                case "Failed":
                case "Expired": {
                    EndPrivafenIdCode(cancelInService: false);
                    ShowPrivafenIdError(response.State == "Expired"
                        ? "That code expired. Press Get my code for a new one."
                        : PrivafenIdPairingMessages.ForStatusError(response.Error, RequiredForSetup, GetCodeLabel));
                    break;
                }
            }
        } finally {
            _privafenIdPolling = false;
        }
    }

    private async Task OnPrivafenIdPairedAsync()
    {
        // The code ends before the auth call is awaited, so the timer stops and no further poll
        // can report "Paired" again.
        EndPrivafenIdCode(cancelInService: false);

        // Pick up the linked identity's display name so the confirmation can name the child; a
        // failed auth call simply leaves the name unfilled.
        string? displayName = null;
        try {
            GetPrivafenIdAuthStateResponse auth = await _client.GetPrivafenIdAuthStateAsync().ConfigureAwait(true);
            displayName = auth.DisplayName;
        } catch {
            // Cosmetic — never block the linked state just to word the confirmation.
        }

        // The linked flag is set only after the name lookup, so the first render of the linked
        // view already has the name. A null name falls back to generic wording.
        _machine.PrivafenIdPaired = true;
        _machine.PrivafenIdChildName = displayName;
        _machine.PrivafenIdDeviceName = _privafenIdSubmittedDeviceName;
        RenderPrivafenIdStep();
    }

    private void OnPrivafenIdWizardOpenBrowserClick(object sender, RoutedEventArgs e)
    {
        if (_privafenIdVerificationUrl is not null) {
            PrivafenIdBrowserLauncher.Open(_privafenIdVerificationUrl);
        }
    }

    private void OnPrivafenIdWizardCodeCancelClick(object sender, RoutedEventArgs e)
    {
        AbandonPrivafenIdCode();
        HidePrivafenIdError();
        RenderPrivafenIdStep();
    }

    /// <summary>Drops any in-flight code without touching what the child has already typed.</summary>
    private void AbandonPrivafenIdCode()
    {
        // Only a live code is cancelled in the service, so repeated abandons send at most one
        // cancel.
        if (_privafenIdCode is not null) {
            EndPrivafenIdCode(cancelInService: true);
        }
    }

    private void EndPrivafenIdCode(bool cancelInService)
    {
        StopPrivafenIdCodeTimer();
        _privafenIdCode = null;
        _privafenIdVerificationUrl = null;
        if (cancelInService) {
            // The cancel isn't awaited. Its failures are swallowed inside, and the local state is
            // already cleared.
            _ = CancelPrivafenIdPairingQuietlyAsync();
        }

        // This re-render does nothing unless the Privafen ID step is current.
        RenderPrivafenIdStep();
    }

    private async Task CancelPrivafenIdPairingQuietlyAsync()
    {
        try {
            await _client.CancelPrivafenIdPairingAsync().ConfigureAwait(true);
        } catch {
            // Best-effort: a failed cancel leaves nothing for the wizard to do.
        }
    }

    // --- Privafen Id step: Fleet / Local Users and Groups highly-managed device path ---

    private string FleetDigits =>
        new string(PrivafenIdWizardFleetCodeBox.Text.Where(char.IsAsciiDigit).ToArray());

    /// <summary>True once the fleet preview already names a person to join as.</summary>
    private bool IsFleetPersonBound =>
        !string.IsNullOrEmpty(_fleetPreview?.PersonId);

    /// <summary>
    /// Forget an in-flight claim-code preview: clears the remembered code and the prepared preview.
    /// </summary>
    private void ResetFleetPreview()
    {
        // Both are cleared together, so a preview never outlives the code it was made from.
        _fleetPreviewedCode = null;
        _fleetPreview = null;
    }

    private void OnPrivafenIdWizardFleetCodeChanged(object sender, TextChangedEventArgs e)
    {
        // Same guard as the other field handlers: edits made by the code itself, or on another
        // step, don't re-render.
        if (_isRendering || _machine.CurrentStep != OnboardingStep.PrivafenId) {
            return;
        }

        HidePrivafenIdError();
        RenderPrivafenIdStep();
    }

    private void OnPrivafenIdWizardFleetPersonChanged(object sender, TextChangedEventArgs e)
        => OnPrivafenIdWizardFleetCodeChanged(sender, e);
}
