using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.UI.Services;

namespace TorviRo.UI
{
    /// <summary>
    /// Pairs this computer with a Privafen ID account. Two entry paths:
    ///
    /// Mode-known path (caller passes <c>PrivafenIdDeviceMode</c>): go straight to
    /// the detail form, then show a one-time code to enter on Privafen ID.
    ///
    /// Mode-unknown path (caller omits the mode): show the device-type
    /// question first, then the same detail form and code flow.
    ///
    /// <see cref="Success"/> stays false unless pairing completes.
    /// </summary>
    public partial class PrivafenIdPairingDialog : Window
    {
        private const int MaxNameLength = 100;

        private readonly GuardServiceClient _client;

        // Mutable: replaced by _refreshSessionToken's result when a submit
        // finds the session locked, and used for every later call here.
        private string _sessionToken;
        private readonly Func<Task<string>> _refreshSessionToken;
        private readonly bool _requiredForSetup;

        // Null only while the device-type question is showing.
        private PrivafenIdDeviceMode? _mode;
        private bool _result;

        // Set just before each programmatic close so the OnWindowClosing handler
        // below (hit only for a user-initiated window close, e.g. the window's
        // close button) can cancel an in-flight pairing code with the server.
        private bool _closingProgrammatically;

        // Code phase — every field below is dormant until EnterCodeState runs.
        private DispatcherTimer? _codeTimer;
        private string? _code;
        private string? _verificationUrl;
        private DateTimeOffset _expiresUtc;
        private TimeSpan _pollInterval = TimeSpan.FromSeconds(10);
        private TimeSpan _sinceLastPoll;
        private bool _polling;
        private bool _browserOpenedForCurrentCode;

        public PrivafenIdPairingDialog(
            GuardServiceClient client,
            string sessionToken,
            PrivafenIdDeviceMode? mode,
            Func<Task<string>>? refreshSessionToken = null,
            bool requiredForSetup = false)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _sessionToken = sessionToken ?? throw new ArgumentNullException(nameof(sessionToken));
            // This may be null despite the null-forgiving operator; SubmitAsync checks it before
            // the locked-session retry.
            _refreshSessionToken = refreshSessionToken!;
            _requiredForSetup = requiredForSetup;
            InitializeComponent();
            ChildNameInput.TextChanged += (_, _) => { HideError(); RefreshCanSubmit(); };
            DeviceNameInput.TextChanged += (_, _) => { HideError(); RefreshCanSubmit(); };
            LockPinInput.TextChanged += (_, _) => { HideError(); RefreshCanSubmit(); };
            LockPinConfirmInput.TextChanged += (_, _) => { HideError(); RefreshCanSubmit(); };
            LockPinInput.PreviewTextInput += OnPinPreviewTextInput;
            LockPinConfirmInput.PreviewTextInput += OnPinPreviewTextInput;
            DeviceNameInput.Text = Environment.MachineName;

            // Mode-known entry: skip the device-type question entirely.
            // Mode-unknown entry: start at the device-type question instead;
            // EnterDetailsState runs as soon as the user picks one.
            if (mode is not null)
            {
                EnterDetailsState(mode.Value);
            }
            else
            {
                ModeChoiceState.Visibility = Visibility.Visible;
                DetailsState.Visibility = Visibility.Collapsed;
            }

            RefreshCanSubmit();

            Loaded += (_, _) =>
            {
                (_mode is null ? ModeDedicatedButton : ChildOrDeviceFocusTarget()).Focus();
            };
            // OnWindowClosing is attached both here and in the XAML, so it runs twice per close;
            // every step in it can safely run twice, because the timer stop is guarded and the
            // cancel call only fires for a user close.
            Closing += OnWindowClosing;
        }

        // The detail form's main field — child's name for Dedicated,
        // device's name for Shared.
        private UIElement ChildOrDeviceFocusTarget() =>
            _mode == PrivafenIdDeviceMode.DedicatedChild ? ChildNameInput : DeviceNameInput;

        public bool Success => _result;

        /// <summary>
        /// Shows the pairing dialog modally with the mode already known — no
        /// device-type question.
        /// </summary>
        public static (bool Success, string DeviceName, PrivafenIdDeviceMode? Mode) RequestPairing(
            Window? owner,
            GuardServiceClient client,
            string sessionToken,
            PrivafenIdDeviceMode mode,
            Func<Task<string>>? refreshSessionToken = null,
            bool requiredForSetup = false)
        {
            var dialog = new PrivafenIdPairingDialog(client, sessionToken, mode, refreshSessionToken, requiredForSetup)
            {
                Owner = owner,
            };
            return ShowAndCollectResult(dialog);
        }

        /// <summary>
        /// Shows the pairing dialog modally with the mode unknown — opens on
        /// the device-type question; the detail form comes once that's answered.
        /// </summary>
        public static (bool Success, string DeviceName, PrivafenIdDeviceMode? Mode) RequestPairingChoosingMode(
            Window? owner,
            GuardServiceClient client,
            string sessionToken)
        {
            var dialog = new PrivafenIdPairingDialog(client, sessionToken, mode: null)
            {
                Owner = owner,
            };

            return ShowAndCollectResult(dialog);
        }

        private static (bool Success, string DeviceName, PrivafenIdDeviceMode? Mode) ShowAndCollectResult(
            PrivafenIdPairingDialog dialog)
        {
            // Success needs both DialogResult true and _result. A user close leaves ShowDialog
            // false even if _result was set earlier.
            var success = dialog.ShowDialog() == true && dialog._result;
            var deviceName = success ? dialog.DeviceNameInput.Text.Trim() : null;
            var mode = success ? dialog._mode : null;
            // On failure deviceName is null although the tuple types it as non-null; callers must
            // check Success before reading it.
            return (success, deviceName!, mode);
        }

        // --- Device-type question (mode-unknown entry only) ----------------

        private void OnModeDedicatedClick(object sender, RoutedEventArgs e) =>
            EnterDetailsState(PrivafenIdDeviceMode.DedicatedChild);

        private void OnModeSharedClick(object sender, RoutedEventArgs e) =>
            EnterDetailsState(PrivafenIdDeviceMode.Shared);

        private void HideModeChoiceError() => ModeChoiceError.Visibility = Visibility.Collapsed;

        private void EnterDetailsState(PrivafenIdDeviceMode mode)
        {
            _mode = mode;
            HideModeChoiceError();
            ApplyModeSpecificCopy(mode);
            ModeChoiceState.Visibility = Visibility.Collapsed;
            DetailsState.Visibility = Visibility.Visible;
            ClearLockPin();
            RefreshCanSubmit();
            ChildOrDeviceFocusTarget().Focus();
        }

        private void ApplyModeSpecificCopy(PrivafenIdDeviceMode mode)
        {
            var isDedicated = mode == PrivafenIdDeviceMode.DedicatedChild;
            ChildNameSection.Visibility = isDedicated ? Visibility.Visible : Visibility.Collapsed;
            LockPinSection.Visibility = isDedicated ? Visibility.Visible : Visibility.Collapsed;
            DetailsIntroText.Text = isDedicated
                ? "We'll show you a one-time code to enter on Privafen ID when you add your child."
                : "We'll show you a one-time code to enter on Privafen ID when you sign in.";
        }

        /// <summary>
        /// Input of each composition must be non-empty and all ASCII digits. Pasted text bypasses
        /// PreviewTextInput, so LockPinRules still checks the result.
        /// </summary>
        private void OnPinPreviewTextInput(object sender, TextCompositionEventArgs e) =>
            e.Handled = e.Text.Length == 0 || !e.Text.All(char.IsAsciiDigit);

        // --- Input validation (detail state) -------------------------------

        private bool IsChildNameValid =>
            _mode != PrivafenIdDeviceMode.DedicatedChild
            || ChildNameInput.Text.Trim().Length is >= 1 and <= MaxNameLength;

        private bool IsDeviceNameValid =>
            DeviceNameInput.Text.Trim().Length is >= 1 and <= MaxNameLength;

        private bool IsLockPinValid =>
            _mode != PrivafenIdDeviceMode.DedicatedChild
            || (LockPinRules.IsValid(LockPinInput.Text) && LockPinInput.Text == LockPinConfirmInput.Text);

        private void RefreshCanSubmit() =>
            SubmitButton.IsEnabled = _mode is not null && IsChildNameValid && IsDeviceNameValid && IsLockPinValid;

        // --- Detail state: name this computer, then get a code -------------

        private async void OnSubmitClick(object sender, RoutedEventArgs e) => await SubmitAsync();

        private async Task SubmitAsync()
        {
            if (_mode is not { } mode || !IsChildNameValid || !IsDeviceNameValid || !IsLockPinValid)
            {
                return;
            }

            // IsLockPinValid already requires the two PINs to match, so Submit is disabled while
            // they differ. This message is only reached if that guard is bypassed.
            if (mode == PrivafenIdDeviceMode.DedicatedChild && LockPinInput.Text != LockPinConfirmInput.Text)
            {
                ShowError("Those PINs don't match.");
                return;
            }

            if (mode == PrivafenIdDeviceMode.DedicatedChild)
            {
                if (LockPinRules.Describe(LockPinInput.Text) is { } pinError)
                {
                    ShowError(pinError);
                    return;
                }
            }

            var childName = mode == PrivafenIdDeviceMode.DedicatedChild ? ChildNameInput.Text.Trim() : string.Empty;
            var lockPin = mode == PrivafenIdDeviceMode.DedicatedChild ? LockPinInput.Text : string.Empty;
            var deviceName = DeviceNameInput.Text.Trim();

            SetDetailsBusy(true);
            try
            {
                var response = await ProgressWindow
                        .RunAsync(this, "Connecting to Privafen ID…", () => _client.BeginPrivafenIdPairingAsync(_sessionToken, mode, childName, lockPin, deviceName), "Getting a code to link this computer.")
                        .ConfigureAwait(true);

                // A locked session gets one refresh and one retry.
                if (response is { Status: "ERR_LOCKED" } && _refreshSessionToken is not null)
                {
                    var refreshed = await _refreshSessionToken();
                    if (refreshed is not null)
                    {
                        // Keep this reference refreshed too, so the code/poll
                        // phase below uses the new token.
                        _sessionToken = refreshed;
                        response = await ProgressWindow
                                .RunAsync(this, "Connecting to Privafen ID…", () => _client.BeginPrivafenIdPairingAsync(_sessionToken, mode, childName, lockPin, deviceName), "Getting a code to link this computer.")
                                .ConfigureAwait(true);
                    }
                }

                // Anything short of Ok with both a code and a URL counts as a failed start,
                // including a null response, which makes response.Status below throw into the
                // catch.
                if (response is not { Status: "Ok", Code: not null, VerificationUrl: not null })
                {
                    ShowError(MessageForBeginFailure(response.Status, _requiredForSetup));
                    return;
                }

                // If the service sends no expiry, a five-minute window from now is assumed, so the
                // countdown and local expiry check still have a bound.
                EnterCodeState(response.Code, response.VerificationUrl, response.ExpiresUtc ?? DateTimeOffset.UtcNow.AddMinutes(5), response.IntervalSeconds);
            }
            catch
            {
                ShowError("Could not reach the protection service. Check your connection and try again.");
                return;
            }
            finally
            {
                // The PIN is wiped after every attempt, successful or not. After an error the user
                // must type it twice again, and the Submit button stays off until then.
                ClearLockPin();
                SetDetailsBusy(false);
            }
        }

        /// <summary>
        /// User-facing copy for a failed pairing start. <c>requiredForSetup</c>
        /// selects wording that says setup can't finish yet.
        /// </summary>
        public static string MessageForBeginFailure(string? status, bool requiredForSetup) => status switch
        {
            "ERR_LOCKED" => "Your session locked. Close this and unlock with your PIN again.",
            "Unavailable" when requiredForSetup =>
                "Privafen ID isn't accepting new computers right now, so setup can't finish yet. Please try again later.",
            "Unavailable" =>
                "Privafen ID isn't accepting new computers right now. PrivafenGuard keeps protecting this computer in the meantime — try again later.",
            "ERR_KAHFID_UNREACHABLE" => UnreachableMessage(requiredForSetup),
            _ when requiredForSetup =>
                "Privafen ID isn't available right now, so setup can't finish yet. Please try again later.",
            _ => "Privafen ID isn't available right now. You can try again later.",
        };

        // Shared by MessageForBeginFailure and MessageForStatusError.
        private static string UnreachableMessage(bool requiredForSetup) =>
            requiredForSetup
                ? "Could not reach Privafen ID. Check your internet connection — setup can't finish until this computer is connected."
                : "Could not reach Privafen ID. Check your internet connection — PrivafenGuard still works without it.";

        private void ClearLockPin()
        {
            LockPinInput.Clear();
            LockPinConfirmInput.Clear();
        }

        private void SetDetailsBusy(bool busy)
        {
            ChildNameInput.IsEnabled = !busy;
            DeviceNameInput.IsEnabled = !busy;
            LockPinInput.IsEnabled = !busy;
            LockPinConfirmInput.IsEnabled = !busy;
            // Enabled state is recomputed on the current input rather than just restored, so a
            // form made invalid by clearing the PIN stays disabled.
            SubmitButton.IsEnabled = !busy && _mode is not null && IsChildNameValid && IsDeviceNameValid && IsLockPinValid;
        }

        // --- Code state: one-time code + browser + status polling ----------

        private void EnterCodeState(string code, string verificationUrl, DateTimeOffset expiresUtc, int intervalSeconds)
        {
            _code = code;
            _verificationUrl = verificationUrl;
            _expiresUtc = expiresUtc;
            // The interval is floored at 1 second because the timer ticks once a second. An
            // intervalSeconds of 0 or less still gives a 1-second poll, not a poll on every tick
            // with no spacing.
            _pollInterval = TimeSpan.FromSeconds(Math.Max(1, intervalSeconds));
            _sinceLastPoll = TimeSpan.Zero;
            _browserOpenedForCurrentCode = false;

            CodeText.Text = code;
            CodeUrlText.Text = verificationUrl;

            // _mode is never null here: SubmitAsync only reaches EnterCodeState with a mode set.
            CodeStatusText.Text = CodeInstructionFor(_mode);

            DetailsState.Visibility = Visibility.Collapsed;
            CodeState.Visibility = Visibility.Visible;
            UpdateCountdownText();
            TryOpenBrowserOnce();
            StartCodeTimer();
        }

        // Shared gets its own wording; everything else gets the child wording.
        private static string CodeInstructionFor(PrivafenIdDeviceMode? mode) =>
            mode == PrivafenIdDeviceMode.Shared
                ? "Open the link, sign in, type the code, then choose \"Shared / parent device\"."
                : "Open the link, sign in, add your child, type the code, then choose \"Child device\".";

        private void UpdateCountdownText()
        {
            var remaining = _expiresUtc - DateTimeOffset.UtcNow;
            // The minutes are truncated and the seconds zero-padded. With 4 min 7.6 s left this
            // shows "Expires in 4:07".
            CodeCountdownText.Text = remaining > TimeSpan.Zero
                ? $"Expires in {(int)remaining.TotalMinutes}:{remaining.Seconds:D2}"
                : "Expired";
        }

        private void StartCodeTimer()
        {
            StopCodeTimer();
            // A fresh timer each time, after stopping the old one, means a retried code never has
            // two Tick subscriptions.
            _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _codeTimer.Tick += OnCodeTimerTick;
            _codeTimer.Start();
        }

        private void StopCodeTimer()
        {
            if (_codeTimer is null)
            {
                return;
            }

            _codeTimer.Stop();
            _codeTimer.Tick -= OnCodeTimerTick;
            _codeTimer = null;
        }

        // Fire-and-forget callback: any unhandled exception out of an async
        // void Tick handler would crash the process, so it is swallowed here
        // and the next tick simply tries again.
        private async void OnCodeTimerTick(object? sender, EventArgs e)
        {
            try
            {
                await OnCodeTimerTickCoreAsync().ConfigureAwait(true);
            }
            catch
            {
                // Swallow — the next 1-second tick retries, and expiry is
                // still checked locally on every tick.
            }
        }

        private async Task OnCodeTimerTickCoreAsync()
        {
            UpdateCountdownText();
            // Expiry is checked locally before any poll, so an unreachable service can't keep the
            // code screen up past _expiresUtc.
            if (DateTimeOffset.UtcNow >= _expiresUtc)
            {
                StopCodeTimer();
                await HandlePairingEndedAsync("Expired", null);
                return;
            }

            // The interval is counted in one-second timer ticks, not wall time. A 5-second
            // interval polls on every fifth tick.
            _sinceLastPoll += TimeSpan.FromSeconds(1);
            // _polling stops a slow status call from overlapping the next one, because ticks keep
            // arriving while the await is pending.
            if (_sinceLastPoll < _pollInterval || _polling)
            {
                return;
            }

            // The counter is reset before the poll, so the next poll is a full interval after this
            // one starts, not after it finishes.
            _sinceLastPoll = TimeSpan.Zero;
            await PollStatusAsync();
        }

        private async Task PollStatusAsync()
        {
            _polling = true;
            try
            {
                var status = await _client.GetPrivafenIdPairingStatusAsync().ConfigureAwait(true);
                // An unknown state falls through and is treated like Waiting, so polling simply
                // continues.
                switch (status.State)
                {
                    case "Waiting":
                        return;
                    case "Approved":
                        // Transitional state before the service finishes the
                        // registration — not a terminal state for this UI.
                        CodeStatusText.Text = "Approved — finishing up…";
                        return;
                    case "Paired":
                        StopCodeTimer();
                        await OnPairedAsync(status);
                        return;
                    case "Failed":
                    case "Expired":
                        StopCodeTimer();
                        await HandlePairingEndedAsync(status.State, status.Error);
                        return;
                }
            }
            catch
            {
                // Transient service hiccup — keep polling; the code's own expiry still bounds this.
            }
            finally
            {
                _polling = false;
            }
        }

        private async Task OnPairedAsync(GetPrivafenIdPairingStatusResponse status)
        {
            // _result is set before the delay, so a user close during the 1.2 s success screen
            // still clears it in OnWindowClosing.
            _result = true;

            // status.Mode is the mode the pairing was finished in, which can
            // differ from the one this flow was started in.
            if (Enum.TryParse<PrivafenIdDeviceMode>(status.Mode, out var mode))
            {
                _mode = mode;
            }

            CodeState.Visibility = Visibility.Collapsed;
            SuccessState.Visibility = Visibility.Visible;

            // The pause keeps the success message on screen before the dialog closes itself.
            await Task.Delay(TimeSpan.FromMilliseconds(1200));

            _closingProgrammatically = true;
            // Setting DialogResult on a modal window closes it; the following Close() makes that
            // explicit.
            DialogResult = true;
            Close();
        }

        private async Task HandlePairingEndedAsync(string state, string? error)
        {
            // Back to the detail state with an error on it — the user presses
            // Connect again to start a fresh code.
            DetailsState.Visibility = Visibility.Visible;
            CodeState.Visibility = Visibility.Collapsed;
            // When this runs from the local expiry check, error is null and the expired wording is
            // used.
            ShowError(state == "Expired"
                ? "That code expired. Press Connect to get a new one."
                : MessageForStatusError(error, _requiredForSetup));
            // Re-evaluating here matters because the PIN was cleared after submit. For a child's
            // computer Connect stays disabled until the PIN is re-entered.
            RefreshCanSubmit();
            // This completes synchronously; the Task shape lets both the tick path and the poll
            // path await it.
            await Task.CompletedTask;
        }

        private void TryOpenBrowserOnce()
        {
            if (_browserOpenedForCurrentCode || _verificationUrl is null)
            {
                return;
            }

            // The flag is set before the launch, so a launch that throws is not retried
            // automatically; the button remains.
            _browserOpenedForCurrentCode = true;
            try
            {
                PrivafenIdBrowserLauncher.Open(_verificationUrl);
            }
            catch
            {
                // Manual open button is still available.
            }
        }

        private void OnOpenBrowserClick(object sender, RoutedEventArgs e)
        {
            if (_verificationUrl is not null)
            {
                try
                {
                    PrivafenIdBrowserLauncher.Open(_verificationUrl);
                }
                catch
                {
                    // The address stays on screen to open by hand.
                }
            }
        }

        private async void OnCodeCancelClick(object sender, RoutedEventArgs e) => await CancelCodeAsync();

        private async Task CancelCodeAsync()
        {
            StopCodeTimer();
            try
            {
                // The server-side code is cancelled before closing. _closingProgrammatically then
                // keeps OnWindowClosing from cancelling it a second time.
                await _client.CancelPrivafenIdPairingAsync().ConfigureAwait(true);
            }
            catch
            {
                // Best effort — the dialog closes regardless.
            }

            Cancel();
        }

        // --- Service error messages ----------------------------------------

        /// <summary>
        /// Maps a terminal pairing-status error code to user-facing copy.
        /// </summary>
        public static string MessageForStatusError(string? error, bool requiredForSetup) => error switch
        {
            "ERR_PAIRING_MODE_MISMATCH" =>
                "That code was claimed as the other device type. Press Connect to get a new one and pick the matching option on Privafen ID.",
            "ERR_PAIRING_WRONG_DEVICE" =>
                "Something went wrong linking this specific computer. Press Connect to get a new code.",
            "ERR_PAIRING_CONSUMED" =>
                "That code was already used by another device. Press Connect to get a new one.",
            "ERR_PAIRING_CODE_EXPIRED" =>
                "That code expired. Press Connect to get a new one.",
            "ERR_KAHFID_UNREACHABLE" => UnreachableMessage(requiredForSetup),
            "ERR_PAIRING_RATE_LIMITED" =>
                "Too many attempts. Wait a minute, then press Connect to try again.",
            _ => "Something went wrong. Press Connect to get a new code.",
        };

        private void ShowError(string message)
        {
            PairingError.Text = message;
            PairingError.Visibility = Visibility.Visible;
        }

        private void HideError() => PairingError.Visibility = Visibility.Collapsed;

        private void OnCancelClick(object sender, RoutedEventArgs e) => Cancel();

        private void Cancel()
        {
            // _closingProgrammatically must be set before DialogResult, because assigning
            // DialogResult raises Closing synchronously.
            StopCodeTimer();
            _result = false;
            ClearLockPin();
            _closingProgrammatically = true;
            DialogResult = false;
            Close();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape goes through Cancel(); once a code has been shown it also cancels the
                // server-side pairing, as a user close does.
                if (_code is not null)
                {
                    // Fire-and-forget.
                    _ = _client.CancelPrivafenIdPairingAsync();
                }

                Cancel();
                e.Handled = true;
            }
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Covers a user-initiated close (the window's close button) —
            // Cancel() and a successful pairing both stop the timer themselves
            // and set _closingProgrammatically before closing.
            StopCodeTimer();
            // Programmatic closes return here. A successful close must not reset _result, and the
            // code-state cancel has already cancelled the code.
            if (_closingProgrammatically)
            {
                return;
            }

            _result = false;
            // _code is non-null once any code has been shown, even after it expired or failed.
            // Closing from the detail form afterwards still sends a cancel.
            if (_code is not null)
            {
                // Fire-and-forget.
                _ = _client.CancelPrivafenIdPairingAsync();
            }
        }
    }
}
