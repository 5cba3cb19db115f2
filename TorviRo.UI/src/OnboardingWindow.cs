/*
 * Runs the setup wizard: `OnboardingStateMachine` holds every step and choice, and each click
 * handler writes into it and then redraws from it through `Render`, `RenderChoices`,
 * `RenderAccountsStep` and `RenderFooter`. Service work goes through `IGuardClient`. Calls that
 * change settings need a parent session token, which `EnsureSessionTokenAsync` takes from a held
 * unlock, from the shared `ParentSession`, or from a fresh unlock. The PIN is saved when the
 * parent leaves the Pin step, and later steps unlock with it. Finish applies everything in one
 * `OnboardingFinish.ApplyAsync` call and retries once with a fresh token if the service reports a
 * lock.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorviRo.Common.Accounts;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Security;
using TorviRo.UI.Onboarding;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// The service client every call goes through; the constructor throws if it is null.
    /// </summary>
    private readonly IGuardClient _client;
    private readonly IOnboardingStateStore _store;
    private readonly Func<IBrowserLauncher> _browserLauncherFactory;
    private readonly IWindowEnumerator _enumerator;
    private readonly Func<string> _dataRootFactory;
    private readonly OnboardingStateMachine _machine;
    /// <summary>
    /// Polls every three seconds, but only while the browser-install step is on screen; Render
    /// starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _privafenBrowserTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    private string? _exe;
    /// <summary>
    /// True while Finish is applying. It keeps Back, Next and Finish disabled and stops a second
    /// Finish click from starting another apply.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// True only while Render fills the controls from the state machine.
    /// </summary>
    private bool _isRendering;

    private ChildBrowserSetupSession? _browserSession;

    /// <summary>The parent session the wizard's service calls carry, and the PIN stored on the Pin step.</summary>
    private UnlockPinSuccess? _session;
    /// <summary>The program's one parent session: a PIN typed into <see cref="PinDialog"/> unlocks it too.</summary>
    private readonly ParentSession? _parentSession;
    /// <summary>
    /// Set only after a PIN was saved. It lets a later unlock use that PIN without asking the
    /// parent again.
    /// </summary>
    private string? _storedPin;

    private bool _privafenBrowserInstalled;
    private bool _privafenBrowserRefreshing;

    private bool _privafenIdBusy;
    private string? _privafenIdCode;
    private string? _privafenIdVerificationUrl;
    private DateTimeOffset _privafenIdCodeExpiresUtc;
    private DispatcherTimer? _privafenIdCodeTimer;
    private TimeSpan _privafenIdPollInterval;
    private TimeSpan _privafenIdSinceLastPoll;
    private bool _privafenIdPolling;
    private bool _privafenIdDeviceNameSeeded;
    private string? _privafenIdSubmittedDeviceName;
    /// <summary>
    /// Set together with `_fleetPreview` after a successful preview, so Join sends the same code
    /// the parent confirmed.
    /// </summary>
    private string? _fleetPreviewedCode;
    private PreviewFleetEnrollmentResponse? _fleetPreview;

    /// <summary>The retry button's caption, which the pairing messages name.</summary>
    private const string GetCodeLabel = "Get my code";

    private const string PrivafenBrowserDownloadUrl = "https://browser.example/download";

    public OnboardingWindow(
        IGuardClient client,
        IOnboardingStateStore? store = null,
        Func<IBrowserLauncher>? browserLauncherFactory = null,
        IWindowEnumerator? enumerator = null,
        Func<string>? dataRootFactory = null,
        OnboardingStateMachine? machine = null,
        ParentSession? parentSession = null)
    {
        // The named controls exist only after this call, so it comes before `AppTitleText` and
        // `Render` touch them.
        InitializeComponent();
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _machine = machine ?? new OnboardingStateMachine();
        _parentSession = parentSession;
        _privafenBrowserTimer.Tick += OnPrivafenBrowserTimerTick;
        _store = store ?? new FileOnboardingStateStore();
        // Each optional dependency falls back to the real implementation when none is passed.
        _browserLauncherFactory = browserLauncherFactory ?? (static () => new ProcessBrowserLauncher());
        _enumerator = enumerator ?? new UserWindowEnumerator();
        _dataRootFactory = dataRootFactory ?? (static () => new ProcessChildBrowserProfileDataRootProvider().GetRoot());
        AppTitleText.Text = ClientBranding.ProductName;
        // Draws the machine's current step straight away, so the window never opens blank.
        Render();
    }

    private sealed record HowToStep(string Number, string Text);

    /// <summary>
    /// Stores the hashed PIN as the "pin" section, then unlocks with the plain PIN. It unlocks only
    /// when the apply status is "Ok"; any other status comes back with a null unlock. Replacing a PIN
    /// already set takes a session.
    /// </summary>
    private async Task<(string Status, UnlockPinResponse? Unlock)> ApplyAsync(string pin, string? sessionToken = null)
    {
        var config = await _client.GetConfigAsync().ConfigureAwait(true);
        var sections = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["pin"] = ToElement(await Task.Run(() => PinHasher.Hash(pin)).ConfigureAwait(true)),
        };
        // Sends the section together with the revision just read from the config.
        var response = await _client.ApplySectionsAsync(config.Revision, sections, sessionToken).ConfigureAwait(true);
        if (response.Status != "Ok")
        {
            return (response.Status, null);
        }

        // Unlocks with the plain PIN, not the hash, so the session comes from the PIN just stored.
        var unlock = await _client.UnlockAsync(pin).ConfigureAwait(true);
        return (response.Status, unlock);
    }

    /// <summary>
    /// Round-trips the value through JSON text to get a `JsonElement`.
    /// </summary>
    private static System.Text.Json.JsonElement ToElement<T>(T value)
    {
        using var document = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(value));
        // `Clone` makes the element independent of the document, which the using statement
        // disposes on return.
        return document.RootElement.Clone();
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Shows the current step's panel and fills the steps from the state machine. Entering a step
    /// that reads the device or the service starts that read.
    /// </summary>
    private void Render()
    {
        // Every panel is collapsed except the current step's. The one exception is the Mode panel,
        // which can also show on the Browsers step.
        OnboardingStep step = _machine.CurrentStep;
        // In the enum's order.
        UIElement[] panels =
        [
            WelcomePanel, DeviceUserPanel, AccountsPanel, OtherAdminAccountsPanel, BrowsersPanel, PrivafenBrowserPanel,
            BrowserExtensionPanel, ModePanel, PinPanel, PrivafenIdPanel, VpnProxyPanel, SummaryPanel,
        ];
        foreach (OnboardingStep each in Enum.GetValues<OnboardingStep>())
        {
            // This index only works if the enum's values run from 0 through 11 with no gaps. A
            // value past the array would throw.
            panels[(int)each].Visibility = Show(each == step);
        }

        // Journeys without a Mode step ask for the mode on the Browsers step.
        if (step == OnboardingStep.Browsers && _machine.ModeSharesBrowsersStep)
        {
            ModePanel.Visibility = Visibility.Visible;
        }

        // The flag is cleared in finally, so an exception in one of the render calls cannot leave
        // it set.
        _isRendering = true;
        try
        {
            WelcomeTitle.Text = _machine.IsRerun ? "Review your setup" : $"Welcome to {ClientBranding.ProductName}";
            WelcomeBody.Text = _machine.IsRerun
                ? "Go through the steps to change your choices. Protection stays on while you do."
                : "A few steps set up protection on this computer. Skip takes the recommended settings and goes on to who uses this computer.";
            RenderDeviceUserStep();
            RenderAccountsStep();
            RenderPrivafenBrowserStep();
            RenderChoices();
            RenderPrivafenIdStep();
        }
        finally
        {
            _isRendering = false;
        }

        if (step == OnboardingStep.PrivafenBrowser)
        {
            _privafenBrowserTimer.Start();
            // Ticks once by hand, so the install state shows at once instead of after the first
            // three seconds.
            OnPrivafenBrowserTimerTick(null, EventArgs.Empty);
        }
        else
        {
            _privafenBrowserTimer.Stop();
        }

        // Read before Accounts, so a dedicated child device with a standard account can pass it over.
        if (!_machine.AccountsLoaded && step is OnboardingStep.DeviceUser or OnboardingStep.Accounts)
        {
            // `AccountsLoaded` turns true only when a load succeeds, so each entry into these
            // steps tries again until one does. The call is not awaited, and its result arrives
            // through `OnAccountsChanged`.
            _ = LoadAccountsAsync();
        }

        if (step is OnboardingStep.Browsers or OnboardingStep.BrowserExtension)
        {
            // Runs on every entry to either step, so a browser installed in the meantime shows up.
            _ = RefreshBrowsersAsync();
        }

        RenderFooter();
        ContentScroller.ScrollToTop();
    }

    /// <summary>The step indicator (the visible steps, numbered in the journey) and the footer buttons.</summary>
    private void RenderFooter()
    {
        OnboardingStep step = _machine.CurrentStep;
        // Brackets the current step. If the visible steps were Welcome, DeviceUser and Accounts,
        // numbered 1 to 3, with Accounts current, the text reads "1. Welcome   2. Who uses it
        // [3. Accounts]".
        StepIndicatorText.Text = string.Join("   ", _machine.VisibleSteps.Select(s =>
            s == step ? $"[{_machine.StepNumber(s)}. {StepTitle(s)}]" : $"{_machine.StepNumber(s)}. {StepTitle(s)}"));
        // On the last numbered step, Finish replaces Next.
        bool last = _machine.CurrentStepNumber == _machine.StepCount;
        // Navigation is disabled while a pairing call or Finish is running, so the step cannot
        // change under the running call.
        bool idle = !_privafenIdBusy && !_finishing;
        BackButton.Visibility = Show(_machine.CanGoBack);
        BackButton.IsEnabled = idle;
        SkipButton.Visibility = Show(_machine.CanSkip);
        NextButton.Visibility = Show(!last);
        NextButton.IsEnabled = idle && _machine.CanGoNext;
        FinishButton.Visibility = Show(last);
        FinishButton.IsEnabled = idle && _machine.CanFinish;
    }

    /// <summary>
    /// Steps not listed show their enum name; for example, Welcome shows "Welcome".
    /// </summary>
    private static string StepTitle(OnboardingStep step) => step switch
    {
        OnboardingStep.DeviceUser => "Who uses it",
        OnboardingStep.OtherAdminAccounts => "Other admins",
        OnboardingStep.PrivafenBrowser => "Privafen Browser",
        OnboardingStep.BrowserExtension => "Extension",
        OnboardingStep.Pin => "PIN",
        OnboardingStep.PrivafenId => "Privafen ID",
        OnboardingStep.VpnProxy => "VPN & proxy",
        _ => step.ToString(),
    };

    /// <summary>Scrolls ContentScroller to the element once layout has placed it.</summary>
    private void ScrollIntoView(FrameworkElement element)
        => Dispatcher.InvokeAsync(() => element.BringIntoView(), DispatcherPriority.Loaded);

    /// <summary>
    /// These handlers check the machine's guard again, because a button can still be clicked
    /// between renders.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (_machine.CanGoBack)
        {
            _machine.Back();
            Render();
        }
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        if (_machine.CanSkip)
        {
            _machine.Skip();
            Render();
        }
    }

    private async void OnNextClick(object sender, RoutedEventArgs e)
    {
        if (!_machine.CanGoNext)
        {
            return;
        }

        // Disabled here because the PIN save below awaits. A Render on either path restores the
        // button's state.
        NextButton.IsEnabled = false;
        // The PIN is stored as the parent leaves its step, so later steps unlock with it.
        if (_machine.CurrentStep == OnboardingStep.Pin && !await StorePinAsync().ConfigureAwait(true))
        {
            // Only the footer is redrawn here. `RenderChoices` would overwrite the `PinError` text
            // that `StorePinAsync` just set.
            RenderFooter();
            return;
        }

        _machine.Next();
        Render();
    }

    /// <summary>
    /// The regular journey applies what it collected (<see cref="OnboardingFinish"/>) and closes; the
    /// single-purpose journeys collected nothing to apply and just close.
    /// </summary>
    private async void OnFinishClick(object sender, RoutedEventArgs e)
    {
        // `_finishing` blocks a second Finish while the first is still awaiting.
        if (_finishing || !_machine.CanFinish)
        {
            return;
        }

        // These journeys close without asking for a session at all.
        if (_machine.IsPrivafenIdOnly || _machine.IsBrowserExtensionOnly)
        {
            Close();
            return;
        }

        _finishing = true;
        RenderFooter();
        // This text stays if no token could be had. The text is replaced when an apply returns
        // another status or when a call throws.
        string message = "Your PIN could not be checked. Press Finish to try again.";
        try
        {
            if (await EnsureSessionTokenAsync(inline: false).ConfigureAwait(true) is { } token)
            {
                string status = await RunBusyAsync("Applying your choices…", inline: false,
                    () => OnboardingFinish.ApplyAsync(_client, _machine, _store, token)).ConfigureAwait(true);
                // A stale session token gets one refresh and retry.
                if (status == "ERR_LOCKED" && await TryRefreshSessionTokenAsync(inline: false).ConfigureAwait(true) is { } refreshed)
                {
                    status = await RunBusyAsync("Applying your choices…", inline: false,
                        () => OnboardingFinish.ApplyAsync(_client, _machine, _store, refreshed)).ConfigureAwait(true);
                }

                if (status == "Ok")
                {
                    Close();
                    return;
                }

                message = "Some of your choices could not be applied. Press Finish to try again.";
            }
        }
        catch
        {
            // Any exception from the unlock or the apply lands here.
            message = "Could not reach the protection service. Press Finish to try again.";
        }
        finally
        {
            // Cleared before the footer redraw below, so the buttons become enabled again for a
            // retry.
            _finishing = false;
        }

        FinishError.Text = message;
        FinishError.Visibility = Visibility.Visible;
        // Redraws the choices so the controls match the machine again before the parent retries.
        RenderChoices();
        RenderFooter();
    }

    /// <summary>Stops the timers and cancels a code still waiting for approval.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _privafenBrowserTimer.Stop();
        AbandonPrivafenIdCode();
    }

    /// <summary>
    /// Stores a typed PIN through <see cref="ApplyAsync"/> and keeps the session it unlocks; a PIN
    /// already set is replaced with a session. A rerun that left the PIN empty keeps the old one.
    /// </summary>
    private async Task<bool> StorePinAsync()
    {
        // An empty PIN saves nothing and lets the step go on.
        if (_machine.Pin.Length == 0)
        {
            return true;
        }

        try
        {
            // The first try sends no token, which works when no PIN is set yet. `ERR_LOCKED` means
            // one is set, so the save is repeated with a session token.
            var (status, unlock) = await RunBusyAsync("Saving your PIN…", inline: false, () => ApplyAsync(_machine.Pin)).ConfigureAwait(true);
            if (status == "ERR_LOCKED" && await EnsureSessionTokenAsync(inline: false).ConfigureAwait(true) is { } token)
            {
                (status, unlock) = await RunBusyAsync("Saving your PIN…", inline: false, () => ApplyAsync(_machine.Pin, token)).ConfigureAwait(true);
            }

            if (status == "Ok")
            {
                _storedPin = _machine.Pin;
                // If the unlock gave no usable session, the session already held is kept.
                _session = UnlockPinSuccess.From(unlock) ?? _session;
                return true;
            }
        }
        catch
        {
            // Worded below.
        }

        // Reached both on a status other than "Ok" and on an exception.
        PinError.Text = "The PIN could not be saved. Check that the protection service runs, then try again.";
        return false;
    }

    /// <summary>The held session's token while it lasts, else a new one.</summary>
    private async Task<string?> EnsureSessionTokenAsync(bool inline)
        => _session is { } session && session.ExpiresAtUtc > DateTimeOffset.UtcNow
            ? session.Token
            : _parentSession is { IsUnlocked: true } parent ? parent.Token
            : await TryRefreshSessionTokenAsync(inline).ConfigureAwait(true);

    /// <summary>
    /// Unlocks a new session with the PIN the wizard stored; journeys without a Pin step ask
    /// through <see cref="PinDialog"/> (which takes the class, as the other dialogs do). Null when
    /// no session came of it.
    /// </summary>
    private async Task<string?> TryRefreshSessionTokenAsync(bool inline)
    {
        // Cleared first, so a failed attempt leaves no stale session behind to be reused.
        _session = null;
        if (_storedPin is { } pin)
        {
            _session = UnlockPinSuccess.From(await RunBusyAsync("Checking your PIN…", inline, () => _client.UnlockAsync(pin)).ConfigureAwait(true));
        }
        else if (_client is GuardServiceClient client && PinDialog.RequestUnlock(this, client, out UnlockPinSuccess? unlock))
        {
            _session = unlock;
            // Passes the unlock to the shared parent session, so the rest of the program is
            // unlocked by the same PIN.
            _parentSession?.Unlock(unlock!.Token, unlock.ExpiresAtUtc);
        }

        return _session?.Token;
    }

    /// <summary>Reads the device's accounts from the service into the state machine.</summary>
    private async Task LoadAccountsAsync()
    {
        try
        {
            // `Accounts` is replaced only when the call returns. On failure the previous list
            // stays and the error line shows.
            _machine.Accounts = (await _client.ListUserAccountsAsync().ConfigureAwait(true)).Accounts;
            _machine.AccountsLoaded = true;
        }
        catch
        {
            // Shown below; entering the step again retries.
        }

        AccountsError.Visibility = Show(!_machine.AccountsLoaded);
        OnAccountsChanged();
    }

    /// <summary>The Accounts step (the accounts and the work queued for them) and the Other admin accounts step.</summary>
    private void RenderAccountsStep()
    {
        // Built-in accounts are left out. The current user's row can be neither marked as a child,
        // demoted nor reset.
        AccountsList.ItemsSource = _machine.Accounts.Where(a => !a.IsBuiltIn).Select(a => new
        {
            a.Username,
            Label = AccountLabel(a),
            IsChild = _machine.IsChildMarked(a.Username),
            CanMark = !a.IsCurrentUser,
            DemoteVisibility = Show(a.IsAdministrator && !a.IsCurrentUser),
            ResetVisibility = Show(!a.IsCurrentUser),
        }).ToList();
        AccountsAttentionText.Visibility = Show(_machine.AccountsLoaded && _machine.AccountsNeedAttention);
        AccountsNoChildWarning.Visibility = Show(_machine.AccountsLoaded && _machine.ShowNoChildWarning);
        // Unlike the two warnings above, this one does not wait for the accounts to load.
        AccountsAdminChildWarning.Visibility = Show(_machine.HasAnyMarkedAdminChild);
        CreateChildAccountPanel.Visibility = Show(_machine.IsCreatingChildAccount);
        NewChildAccountError.Text = _machine.NewChildAccountValidationError ?? string.Empty;
        NewChildAccountCreateButton.IsEnabled = _machine.CanCreateChildAccount;
        ResetPasswordPanel.Visibility = Show(_machine.ResetPasswordTargetUsername is not null);
        ResetPasswordTitle.Text = $"A new password for {_machine.ResetPasswordTargetUsername}";
        ResetPasswordError.Text = _machine.ResetPasswordValidationError ?? string.Empty;
        ResetPasswordConfirmButton.IsEnabled = _machine.CanConfirmResetPassword;
        // A new list of anonymous rows is built on each call, so the whole list is re-bound every
        // time.
        OtherAdminAccountsList.ItemsSource = _machine.OtherAdminAccounts;
    }

    /// <summary>
    /// Appends a note for each condition that holds. For example, the current user who is an
    /// administrator shows as "owner · you · administrator".
    /// </summary>
    private string AccountLabel(UserAccountInfo account) => account.Username + string.Concat(new[]
    {
        (account.IsCurrentUser, " · you"),
        (account.IsAdministrator, " · administrator"),
        (_machine.IsPendingCreation(account.Username), " · created at Finish"),
        (_machine.IsPendingDemotion(account.Username), " · made a standard user at Finish"),
        (_machine.IsPendingPasswordReset(account.Username), " · new password at Finish"),
    }.Where(note => note.Item1).Select(note => note.Item2));

    /// <summary>The account a row's control stands for.</summary>
    private static string RowUsername(object sender) => (string)((FrameworkElement)sender).Tag;

    /// <summary>
    /// Called after every account edit, so the list and the Next button follow the machine's new
    /// state.
    /// </summary>
    private void OnAccountsChanged()
    {
        RenderAccountsStep();
        RenderFooter();
    }

    private void OnAccountChildClick(object sender, RoutedEventArgs e)
    {
        _machine.SetChildMarked(RowUsername(sender), ((CheckBox)sender).IsChecked == true);
        OnAccountsChanged();
    }

    private void OnAccountDemoteClick(object sender, RoutedEventArgs e)
    {
        _machine.QueueDemotion(RowUsername(sender));
        OnAccountsChanged();
    }

    private void OnAccountResetPasswordClick(object sender, RoutedEventArgs e)
    {
        _machine.OpenResetPassword(RowUsername(sender));
        ResetPasswordBox.Clear();
        ResetPasswordConfirmBox.Clear();
        OnAccountsChanged();
        // Scrolls after the panel becomes visible; the scroll itself waits for layout.
        ScrollIntoView(ResetPasswordPanel);
    }

    private void OnResetPasswordFieldChanged(object sender, RoutedEventArgs e)
    {
        _machine.ResetPasswordValue = ResetPasswordBox.Password;
        _machine.ResetPasswordConfirmValue = ResetPasswordConfirmBox.Password;
        OnAccountsChanged();
    }

    private void OnResetPasswordConfirmClick(object sender, RoutedEventArgs e)
    {
        if (_machine.ResetPasswordTargetUsername is { } username && _machine.CanConfirmResetPassword)
        {
            _machine.QueuePasswordReset(username, _machine.ResetPasswordValue);
        }

        OnAccountsChanged();
    }

    private void OnResetPasswordCancelClick(object sender, RoutedEventArgs e)
    {
        _machine.CancelResetPassword();
        OnAccountsChanged();
    }

    private void OnCreateChildAccountClick(object sender, RoutedEventArgs e)
    {
        _machine.IsCreatingChildAccount = true;
        NewChildUsernameBox.Clear();
        NewChildPasswordBox.Clear();
        NewChildPasswordConfirmBox.Clear();
        OnAccountsChanged();
        ScrollIntoView(CreateChildAccountPanel);
    }

    private void OnNewChildFieldChanged(object sender, RoutedEventArgs e)
    {
        _machine.NewChildUsername = NewChildUsernameBox.Text;
        _machine.NewChildPassword = NewChildPasswordBox.Password;
        _machine.NewChildPasswordConfirm = NewChildPasswordConfirmBox.Password;
        OnAccountsChanged();
    }

    private void OnNewChildAccountCreateClick(object sender, RoutedEventArgs e)
    {
        if (_machine.CanCreateChildAccount)
        {
            _machine.QueueChildAccountCreation(_machine.NewChildUsername, _machine.NewChildPassword);
        }

        OnAccountsChanged();
    }

    private void OnNewChildAccountCancelClick(object sender, RoutedEventArgs e)
    {
        _machine.IsCreatingChildAccount = false;
        OnAccountsChanged();
    }

    /// <summary>
    /// Finds the installed browsers off the UI thread and asks the service which of them the
    /// extension reported from; the Browsers and Browser Extension steps show the result.
    /// </summary>
    private async Task RefreshBrowsersAsync()
    {
        // Discovering the browsers runs on the thread pool. The service call after it is allowed
        // to fail.
        IReadOnlyList<InstalledBrowser> installed = await Task.Run(() => InstalledBrowserInventory.Discover()).ConfigureAwait(true);
        IReadOnlyList<BrowserExtensionSighting> sightings = [];
        try
        {
            sightings = (await _client.GetBrowserExtensionStatusAsync().ConfigureAwait(true)).Browsers;
        }
        catch
        {
            // Without the service no browser counts as protected.
        }

        // The Browsers step lists incompatible browsers whatever the block choice, so the parent sees what it blocks.
        IReadOnlyList<BrowserExtensionCheck> found = BrowserExtensionChecklist.Build(installed, null, [], static _ => false);
        BrowsersListText.Text = found.Count == 0
            ? "No browser was found on this computer."
            : "Found on this computer: " + BrowserExtensionChecklist.JoinNames(
                [.. found.Select(c => c.SupportsExtension ? c.DisplayName : c.DisplayName + " (the extension can't run in it)")]);
        // Only the service's sightings count: no browser profile is read here.
        _machine.BrowserExtensionChecks = BrowserExtensionChecklist.Build(installed, _machine.BlockIncompatibleBrowsers, sightings, static _ => false);
        RenderChoices();
        RenderFooter();
    }

    private void OnBrowserExtensionRecheckClick(object sender, RoutedEventArgs e) => _ = RefreshBrowsersAsync();

    /// <summary>A choice was clicked (the mode, or one of the check boxes): all of them go to the state machine.</summary>
    private void OnChoiceClick(object sender, RoutedEventArgs e)
    {
        // A radio button's `Tag` must be a `ProtectionMode` name, or `Enum.Parse` throws.
        if (sender is RadioButton { Tag: string mode })
        {
            _machine.Mode = Enum.Parse<ProtectionMode>(mode);
        }

        // Every box is read on any click, so the machine matches the screen whichever control was
        // clicked.
        _machine.BlockIncompatibleBrowsers = BlockIncompatibleBrowsersCheckBox.IsChecked == true;
        _machine.BrowserExtensionGapAcknowledged = BrowserExtensionGapCheckBox.IsChecked == true;
        _machine.BlockVpnProxy = BlockVpnProxyCheckBox.IsChecked == true;
        _machine.VpnProxyBypassAcknowledged = VpnProxyAckCheckBox.IsChecked == true;
        _machine.SafeInternetEnabled = SafeInternetCheckBox.IsChecked == true;
        _machine.UninstallProtectionEnabled = UninstallProtectionCheckBox.IsChecked == true;
        RenderChoices();
        RenderFooter();
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        // Both boxes are copied on each keystroke, so the validation below always compares the
        // current pair.
        _machine.Pin = PinBox.Password;
        _machine.PinConfirm = PinConfirmBox.Password;
        RenderChoices();
        RenderFooter();
    }

    /// <summary>
    /// The Browsers, Mode, Browser Extension, Pin, VPN &amp; Proxy and Summary steps, as the state
    /// machine holds their choices.
    /// </summary>
    private void RenderChoices()
    {
        BlockIncompatibleBrowsersCheckBox.IsChecked = _machine.BlockIncompatibleBrowsers;
        ModeBlockSelectedRadio.IsChecked = _machine.Mode == ProtectionMode.BlockSelected;
        ModeAllowListOnlyRadio.IsChecked = _machine.Mode == ProtectionMode.AllowListOnly;
        ModeOffRadio.IsChecked = _machine.Mode == ProtectionMode.Off;

        BrowserExtensionList.ItemsSource = _machine.BrowserExtensionChecks.Select(c => c.DisplayName + ": " +
            (c.IsProtected ? "protected" : c.SupportsExtension ? "the extension isn't there yet" : "the extension can't run in it")).ToList();
        List<string> unprotected = [.. _machine.UnprotectedBrowsers.Select(c => c.DisplayName)];
        // The gap checkbox shows only when some browser is still unprotected, and never in the
        // extension-only journey.
        BrowserExtensionGapCheckBox.Visibility = Show(unprotected.Count > 0 && !_machine.IsBrowserExtensionOnly);
        BrowserExtensionGapCheckBox.Content = "Go on without the extension in " + BrowserExtensionChecklist.JoinNames(unprotected);
        BrowserExtensionGapCheckBox.IsChecked = _machine.BrowserExtensionGapAcknowledged;

        PinKeepText.Visibility = Show(_machine.IsRerun);
        // No PIN error is shown until something is typed in either box. With both boxes empty, the
        // error line is blank.
        PinError.Text = _machine.Pin.Length + _machine.PinConfirm.Length > 0 ? _machine.PinValidationError ?? string.Empty : string.Empty;
        PinWeakWarning.Visibility = Show(_machine.IsWeakPin);

        BlockVpnProxyCheckBox.IsChecked = _machine.BlockVpnProxy;
        // Acknowledging the VPN/proxy bypass is asked for only when blocking is off.
        VpnProxyAckCheckBox.Visibility = Show(!_machine.BlockVpnProxy);
        VpnProxyAckCheckBox.IsChecked = _machine.VpnProxyBypassAcknowledged;

        SafeInternetCheckBox.IsChecked = _machine.SafeInternetEnabled;
        UninstallProtectionCheckBox.IsChecked = _machine.UninstallProtectionEnabled;
        SummaryText.Text = string.Join(Environment.NewLine,
            "Who uses this computer: " + _machine.PrivafenIdMode switch
            {
                PrivafenIdDeviceMode.DedicatedChild => "your child",
                PrivafenIdDeviceMode.Shared => "you and your child",
                PrivafenIdDeviceMode.Fleet => "a member of an organization",
                _ => "not chosen",
            },
            "Mode: " + _machine.Mode switch
            {
                ProtectionMode.BlockSelected => "block what you choose",
                ProtectionMode.AllowListOnly => "allow only what you choose",
                ProtectionMode.Off => "no blocking by mode",
                _ => "not chosen",
            },
            "Child accounts: " + (_machine.HasAnyMarkedChild ? BrowserExtensionChecklist.JoinNames([.. _machine.MarkedChildUsernames]) : "none"),
            $"Account changes at Finish: {_machine.PendingAccountCreations.Count} new, {_machine.PendingDemotions.Count} made standard, {_machine.PendingPasswordResets.Count} new passwords",
            "Browsers the extension can't run in: " + (_machine.BlockIncompatibleBrowsers == true ? "blocked" : "allowed"),
            "VPNs and proxies: " + (_machine.BlockVpnProxy ? "blocked" : "allowed"),
            "Privafen ID: " + (_machine.PrivafenIdPaired ? "linked" : "not linked"));
    }

    private async void OnPrivafenIdWizardFleetContinueClick(object sender, RoutedEventArgs e)
    {
        string code = FleetDigits;
        // Does nothing until the typed code has exactly `CodeLength` characters, or while another
        // pairing call is busy.
        if (_privafenIdBusy || code.Length != PrivafenIdFleetJoinDialog.CodeLength)
        {
            return;
        }

        HidePrivafenIdError();
        PreviewFleetEnrollmentResponse preview;
        try
        {
            // Without a session the preview is not sent; an `ERR_LOCKED` status stands in and goes
            // through the same failure path.
            preview = await EnsureSessionTokenAsync(inline: true).ConfigureAwait(true) is { } token
                ? await RunBusyAsync("Checking the code…", inline: true, () => _client.PreviewFleetEnrollmentAsync(code, token)).ConfigureAwait(true)
                : new PreviewFleetEnrollmentResponse { Status = "ERR_LOCKED" };
        }
        catch
        {
            // Any exception becomes a fixed failure status, and the pairing messages word it.
            preview = new PreviewFleetEnrollmentResponse { Status = "ERR_KAHFID_UNREACHABLE" };
        }

        // An "Ok" without an organization name counts as a failure, so the confirmation never names nobody.
        if (preview.Status != "Ok" || string.IsNullOrEmpty(preview.OrgName))
        {
            ShowPrivafenIdError(PrivafenIdPairingMessages.ForFleetFailure(preview.Status, RequiredForSetup));
            return;
        }

        _fleetPreviewedCode = code;
        _fleetPreview = preview;
        // For a code made for a person, this text falls back to a generic phrase when the preview
        // names nobody.
        PrivafenIdWizardFleetConfirmText.Text = IsFleetPersonBound
            ? $"Join {preview.OrgName}? This computer will be set up for {preview.PersonName ?? "the person this code was made for"}."
            : $"Join {preview.OrgName}? {preview.OrgName} will see that this computer belongs to whoever you name below.";
        // A code made for a person already names them; a typed name could name someone else.
        PrivafenIdWizardFleetPersonPanel.Visibility = Show(!IsFleetPersonBound);
        // Clears any name typed for an earlier preview, so it cannot carry over to this one.
        PrivafenIdWizardFleetPersonNameBox.Clear();
        RenderPrivafenIdStep();
    }

    private void OnPrivafenIdWizardFleetBackClick(object sender, RoutedEventArgs e)
    {
        ResetFleetPreview();
        HidePrivafenIdError();
        RenderPrivafenIdStep();
    }

    private async void OnPrivafenIdWizardFleetJoinClick(object sender, RoutedEventArgs e)
    {
        // Join needs both a previewed code and its preview. Without them the click does nothing.
        if (_privafenIdBusy || _fleetPreviewedCode is not { } code || _fleetPreview is not { } preview)
        {
            return;
        }

        // A bound code sends the name from the preview, never the hidden box.
        string personName = IsFleetPersonBound ? preview.PersonName ?? string.Empty : PrivafenIdWizardFleetPersonNameBox.Text.Trim();
        HidePrivafenIdError();
        JoinFleetResponse response;
        try
        {
            // The session is resolved again here, since the one used for the preview may have
            // expired by now.
            response = await EnsureSessionTokenAsync(inline: true).ConfigureAwait(true) is { } token
                ? await RunBusyAsync($"Joining {preview.OrgName}…", inline: true, () => _client.JoinFleetAsync(code, preview.PersonId, personName, token)).ConfigureAwait(true)
                : new JoinFleetResponse { Status = "ERR_LOCKED" };
        }
        catch
        {
            response = new JoinFleetResponse { Status = "ERR_KAHFID_UNREACHABLE" };
        }

        // Either way the preview is spent: a refused code starts over from the entry.
        ResetFleetPreview();
        if (response.Status == "Ok")
        {
            // The linked view names the organization through PrivafenIdChildName.
            _machine.PrivafenIdChildName = preview.OrgName;
            _machine.PrivafenIdPaired = true;
        }
        else
        {
            // On failure the code box is cleared so a new code can be typed, since the spent
            // preview cannot be reused.
            PrivafenIdWizardFleetCodeBox.Clear();
            ShowPrivafenIdError(PrivafenIdPairingMessages.ForFleetFailure(response.Status, RequiredForSetup));
        }

        RenderPrivafenIdStep();
    }
}
