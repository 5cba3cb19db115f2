using TorviRo.Common.Accounts;
using TorviRo.Common.Configuration;
using TorviRo.Common.PrivafenId;

namespace TorviRo.UI.Onboarding;

/// <summary>
/// A queued child-account creation, flushed to the system once at the end of
/// the wizard.
/// </summary>
/// <param name="Username">Username of the account to create.</param>
/// <param name="Password">Initial password, or <c>null</c> for a passwordless account.</param>
public sealed record PendingChildAccount(string Username, string? Password);

/// <summary>
/// A queued password change for an existing account, flushed to the system
/// once at the end of the wizard — same deferral as
/// <see cref="PendingChildAccount"/>.
/// </summary>
/// <param name="Username">Username of the target account.</param>
/// <param name="NewPassword">The new password, already confirmed to match.</param>
public sealed record PendingPasswordReset(string Username, string NewPassword);

/// <summary>
/// The onboarding wizard's in-memory state and step machine.
/// Owns no UI and no I/O.
/// </summary>
public sealed partial class OnboardingStateMachine
{
    /// <summary>The fixed step list of a single-purpose variant, or <c>null</c>.</summary>
    private readonly OnboardingStep[]? _fixedStepOrder;

    /// <summary>
    /// Matched against the whole PIN exactly. PinValidationError doesn't consult this list, so a
    /// weak PIN is flagged only through IsWeakPin and still validates.
    /// </summary>
    private static readonly string[] WeakPins =
        ["0000", "1111", "2222", "3333", "4444", "5555", "6666", "7777", "8888", "9999",
         "1234", "4321", "12345", "54321", "123456", "654321"];

    /// <summary>The individual-device wizard's step Order.</summary>
    private static readonly OnboardingStep[] FullStepOrder =
    {
        OnboardingStep.Welcome,
        OnboardingStep.DeviceUser,
        OnboardingStep.Accounts,
        OnboardingStep.OtherAdminAccounts,
        OnboardingStep.Browsers,
        OnboardingStep.PrivafenBrowser,
        OnboardingStep.BrowserExtension,
        OnboardingStep.Pin,
        OnboardingStep.PrivafenId,
        OnboardingStep.VpnProxy,
        OnboardingStep.Summary,
    };

    /// <summary>
    /// A dedicated-child device's journey: the same account housekeeping steps
    /// as the individual order, without the Browsers, Privafen Browser and
    /// VPN &amp; Proxy steps, and with a Mode step before the PIN.
    /// </summary>
    private static readonly OnboardingStep[] DedicatedChildStepOrder =
    {
        OnboardingStep.Welcome,
        OnboardingStep.DeviceUser,
        OnboardingStep.Accounts,
        OnboardingStep.OtherAdminAccounts,
        OnboardingStep.BrowserExtension,
        OnboardingStep.Mode,
        OnboardingStep.Pin,
        OnboardingStep.PrivafenId,
        OnboardingStep.Summary,
    };

    /// <summary>
    /// The managed-fleet journey: no account, browser-choice or VPN &amp; Proxy
    /// steps.
    /// </summary>
    private static readonly OnboardingStep[] FleetStepOrder =
    {
        OnboardingStep.Welcome,
        OnboardingStep.DeviceUser,
        OnboardingStep.BrowserExtension,
        OnboardingStep.Pin,
        OnboardingStep.PrivafenId,
        OnboardingStep.Summary,
    };

    /// <summary>
    /// The PrivafenId-only journey (<see cref="ForPrivafenIdOnly"/>): the device user
    /// step, then pairing.
    /// </summary>
    private static readonly OnboardingStep[] PrivafenIdOnlyStepOrder =
    {
        OnboardingStep.DeviceUser,
        OnboardingStep.PrivafenId,
    };

    /// <summary>
    /// The browser-extension-only "fix protection" journey
    /// (<see cref="ForBrowserExtensionFix"/>): just the Browser Extension step.
    /// </summary>
    private static readonly OnboardingStep[] BrowserExtensionOnlyStepOrder =
    {
        OnboardingStep.BrowserExtension,
    };

    /// <summary>
    /// The wizard's step list for this instance — <see cref="_fixedStepOrder"/>
    /// for the single-purpose variants, otherwise chosen by
    /// <see cref="PrivafenIdMode"/>, which the host may set after construction —
    /// so this can't just be captured at construction time.
    /// </summary>
    private OnboardingStep[] _stepOrder => _fixedStepOrder ?? (PrivafenIdMode switch
    {
        PrivafenIdDeviceMode.DedicatedChild => DedicatedChildStepOrder,
        PrivafenIdDeviceMode.Fleet => FleetStepOrder,
        _ => FullStepOrder,
    });

    /// <summary>True when this instance's step list contains <paramref name="step"/>.</summary>
    public bool HasStep(OnboardingStep step) => Array.IndexOf(_stepOrder, step) >= 0;

    /// <summary>
    /// The steps to display in the step indicator — all non-skip-gated steps plus
    /// the current step even if it is skip-gated, so the indicator never loses
    /// sight of where the wizard is.
    /// </summary>
    public IReadOnlyList<OnboardingStep> VisibleSteps =>
        _stepOrder.Where(s => s == CurrentStep || !ShouldSkip(s)).ToList();

    /// <summary>How many steps this instance's step list has, skip-gated
    /// steps included.</summary>
    public int StepCount => _stepOrder.Length;

    /// <summary>One-based position of <paramref name="step"/> in this
    /// instance's step list; 0 when it isn't part of it.</summary>
    public int StepNumber(OnboardingStep step) => Array.IndexOf(_stepOrder, step) + 1;

    /// <summary>True for a re-install/update run.</summary>
    public bool IsRerun { get; }

    /// <summary>True for the PrivafenId-only entry point
    /// (<see cref="ForPrivafenIdOnly"/>) — see <see cref="PrivafenIdOnlyStepOrder"/>.</summary>
    public bool IsPrivafenIdOnly { get; }

    /// <summary>True for the browser-extension-only "fix protection" entry
    /// point (<see cref="ForBrowserExtensionFix"/>) — see
    /// <see cref="BrowserExtensionOnlyStepOrder"/>.</summary>
    public bool IsBrowserExtensionOnly { get; }

    public OnboardingStateMachine(bool isRerun = false)
        : this(isRerun, privafenIdOnly: false, browserExtensionOnly: false) { }

    private OnboardingStateMachine(bool isRerun, bool privafenIdOnly, bool browserExtensionOnly = false)
    {
        IsRerun = isRerun;
        IsPrivafenIdOnly = privafenIdOnly;
        IsBrowserExtensionOnly = browserExtensionOnly;
        // When both flags are set, the PrivafenId-only order wins.
        _fixedStepOrder = privafenIdOnly
            ? PrivafenIdOnlyStepOrder
            : browserExtensionOnly ? BrowserExtensionOnlyStepOrder : null;
        // PrivafenIdMode is still null here, so a regular wizard starts on the individual order's
        // first step. Welcome heads all three regular orders, so setting PrivafenIdMode later
        // leaves CurrentStep in the list.
        CurrentStep = _stepOrder[0];
    }

    /// <summary>
    /// A wizard just for pairing a PrivafenId identity. When
    /// <paramref name="presetMode"/> is known it lands directly on the PrivafenId
    /// step; otherwise it starts at the first step.
    /// </summary>
    public static OnboardingStateMachine ForPrivafenIdOnly(PrivafenIdDeviceMode? presetMode = null)
    {
        // The initializer runs after the constructor, so the PrivafenIdMode setter and
        // ApplyJourneyDefaults fire once CurrentStep is already DeviceUser. The step list is fixed
        // here, so the mode only affects the defaults.
        var sm = new OnboardingStateMachine(isRerun: false, privafenIdOnly: true)
        {
            PrivafenIdMode = presetMode,
        };
        // A known mode bypasses DeviceUser; with null the wizard starts on DeviceUser.
        if (presetMode is not null)
            sm.CurrentStep = OnboardingStep.PrivafenId;
        return sm;
    }

    /// <summary>
    /// A wizard just for pairing/repairing the browser extension.
    /// </summary>
    public static OnboardingStateMachine ForBrowserExtensionFix()
        => new(isRerun: true, privafenIdOnly: false, browserExtensionOnly: true);

    public OnboardingStep CurrentStep { get; private set; }

    /// <summary>
    /// Counts skip-gated steps too, so the individual journey's Pin step reads 8 of StepCount 11
    /// even when earlier steps were skipped.
    /// </summary>
    public int CurrentStepNumber => StepNumber(CurrentStep);

    /// <summary>
    /// null means no mode has been chosen yet.
    /// </summary>
    public ProtectionMode? Mode { get; set; }

    /// <summary>Safe-internet protection. Defaults to on.</summary>
    public bool SafeInternetEnabled { get; set; } = true;

    /// <summary>VPN &amp; proxy bypass blocking. Defaults to on.</summary>
    public bool BlockVpnProxy { get; set; } = true;

    /// <summary>Bans other problematic browsers. Defaults to on.</summary>
    public bool? BlockIncompatibleBrowsers { get; set; } = true;

    /// <summary>Uninstall protection. Defaults to on.</summary>
    public bool UninstallProtectionEnabled { get; set; } = true;

    /// <summary>The PIN as entered on the PIN step.</summary>
    public string Pin { get; set; } = string.Empty;

    /// <summary>The PIN confirmation as entered on the PIN step.</summary>
    public string PinConfirm { get; set; } = string.Empty;

    /// <summary>Whether the user has explicitly acknowledged the bypass-risk
    /// warning about allowing VPN &amp; Proxy traffic.</summary>
    public bool VpnProxyBypassAcknowledged { get; set; }

    /// <summary>
    /// True once the VPN &amp; Proxy choice satisfies the
    /// bypass-consent rule — either blocking is on (the protected choice)
    /// or the user has acknowledged the bypass risk (the override).
    /// </summary>
    public bool VpnProxyChoiceValid => BlockVpnProxy || VpnProxyBypassAcknowledged;

    /// <summary>
    /// The category rules to persist for VPN &amp; Proxy, per the bypass-consent
    /// rule: block the <c>vpn</c> and <c>tor</c> categories when
    /// <see cref="BlockVpnProxy"/> is on, otherwise allow them. Every other rule
    /// in <paramref name="existing"/> is left untouched. Throws if the choice
    /// would violate the consent rule.
    /// </summary>
    public IReadOnlyList<CategoryRule> BuildVpnProxyCategoryRules(IReadOnlyList<CategoryRule> existing)
    {
        // Checked before anything is built, so allowing vpn and tor without the acknowledgement
        // throws instead of returning a rule list.
        if (!VpnProxyChoiceValid)
            throw new InvalidOperationException(
                "Allowing VPN & Proxy requires bypass-risk consent.");

        // Existing vpn and tor rules, in any letter case, are dropped and exactly one rule for
        // each is appended, so repeated calls never stack duplicates. Example: [ads→Block,
        // VPN→Allow] with BlockVpnProxy on gives [ads→Block, vpn→Block, tor→Block]; other rules
        // keep their order.
        return existing
            .Where(r => !string.Equals(r.Category, "vpn", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(r.Category, "tor", StringComparison.OrdinalIgnoreCase))
            .Concat(new[] { "vpn", "tor" }.Select(category => new CategoryRule
            {
                Category = category,
                Action = BlockVpnProxy ? RuleAction.Block : RuleAction.Allow,
            }))
            .ToList();
    }

    /// <summary>True if the user skipped — applied the recommended preset, not the
    /// user's own choices.</summary>
    public bool WasSkipped { get; private set; }

    /// <summary>
    /// The device mode detected at wizard-open time; drives step branching.
    /// Applies the journey defaults (<see cref="ApplyJourneyDefaults"/>) on set,
    /// since the host may set it only after detection has run.
    /// </summary>
    public PrivafenIdDeviceMode? PrivafenIdMode
    {
        get => _privafenIdMode;
        set
        {
            // Every set reapplies the defaults, even with an unchanged value, since the old value
            // isn't compared.
            _privafenIdMode = value;
            ApplyJourneyDefaults();
        }
    }
    private PrivafenIdDeviceMode? _privafenIdMode;

    /// <summary>True while <see cref="Mode"/> holds a value set by
    /// <see cref="ApplyJourneyDefaults"/> rather than by the user.</summary>
    private bool _modeDefaulted;

    private void ApplyJourneyDefaults()
    {
        var needsHardResetDefaults = _privafenIdMode is PrivafenIdDeviceMode.DedicatedChild or PrivafenIdDeviceMode.Fleet;
        if (needsHardResetDefaults)
        {
            // ??= fills only a null; an explicit false from the host survives.
            BlockIncompatibleBrowsers ??= true;
            if (_privafenIdMode == PrivafenIdDeviceMode.Fleet && Mode is null)
            {
                // A fleet device's mode isn't the user's to choose; fill it in
                // so the step's validation has a value.
                Mode = ProtectionMode.Off;
                // Marks Mode as a default so a later device-mode change can take it back.
                _modeDefaulted = true;
            }
            else if (_privafenIdMode != PrivafenIdDeviceMode.Fleet && _modeDefaulted)
            {
                Mode = null;
                _modeDefaulted = false;
            }
        }
        else if (_modeDefaulted)
        {
            Mode = null;
            _modeDefaulted = false;
        }
    }

    /// <summary>True once this wizard run has loaded the account list (set by
    /// the host, not by the state machine itself).</summary>
    public bool AccountsLoaded { get; set; }

    /// <summary>True when the device has no enabled standard account available
    /// to mark as a child.</summary>
    public bool AccountsNeedAttention =>
        !Accounts.Any(a => !a.IsBuiltIn && a.IsEnabled && !a.IsAdministrator);

    /// <summary>The device's accounts, plus any queued for
    /// creation by this wizard.</summary>
    public IReadOnlyList<UserAccountInfo> Accounts { get; set; } = Array.Empty<UserAccountInfo>();

    /// <summary>Set when the user acknowledges that some browsers remain
    /// without the extension.</summary>
    public bool BrowserExtensionGapAcknowledged { get; set; }

    /// <summary>Browser findings from the host for the Browser Extension step.</summary>
    public IReadOnlyList<BrowserExtensionCheck> BrowserExtensionChecks { get; set; } = Array.Empty<BrowserExtensionCheck>();

    /// <summary>The subset of <see cref="BrowserExtensionChecks"/> that isn't
    /// protected yet.</summary>
    public IReadOnlyList<BrowserExtensionCheck> UnprotectedBrowsers =>
        BrowserExtensionChecks.Where(c => !c.IsProtected).ToList();

    /// <summary>True when the user has finished pairing the PrivafenId identity on
    /// the PrivafenId step.</summary>
    public bool PrivafenIdPaired { get; set; }

    /// <summary>The paired identity's child name, captured by the PrivafenId page
    /// after a successful pair. Null when unpaired.</summary>
    public string? PrivafenIdChildName { get; set; }

    /// <summary>The paired identity's device name — see <see cref="PrivafenIdChildName"/>.</summary>
    public string? PrivafenIdDeviceName { get; set; }

    /// <summary>
    /// Child accounts the admin has queued for creation via the Accounts page
    /// but that <b>don't exist on Windows yet</b> — they're created once, at
    /// the end of the wizard, so an abandoned or failed run never leaves a
    /// stray account behind. Each such account also appears in
    /// <see cref="Accounts"/> and <see cref="MarkedChildUsernames"/>.
    /// </summary>
    private readonly List<PendingChildAccount> _pendingAccountCreations = new();

    /// <summary>
    /// Usernames of accounts the admin has checked off as Child. Nothing is
    /// written until the wizard finishes.
    /// </summary>
    public HashSet<string> MarkedChildUsernames { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Usernames of accounts the admin has <b>demoted</b> off of Administrators
    /// for which the change has <b>not</b> yet been flushed. Purely in-memory
    /// until the end of the wizard.
    /// </summary>
    private readonly HashSet<string> _pendingDemotions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Password resets the admin has confirmed on the Accounts page but that
    /// haven't been applied to the system yet — flushed once, at the end of
    /// the wizard, so an abandoned or failed run never leaves a password
    /// changed.
    /// </summary>
    private readonly List<PendingPasswordReset> _pendingPasswordResets = new();

    /// <summary>See <see cref="_pendingAccountCreations"/>.</summary>
    public IReadOnlyList<PendingChildAccount> PendingAccountCreations => _pendingAccountCreations;

    /// <summary>See <see cref="_pendingDemotions"/>.</summary>
    public IReadOnlyCollection<string> PendingDemotions => _pendingDemotions;

    /// <summary>See <see cref="_pendingPasswordResets"/>.</summary>
    public IReadOnlyList<PendingPasswordReset> PendingPasswordResets => _pendingPasswordResets;

    /// <summary>True when any creation, demotion or password reset is still queued.</summary>
    public bool HasPendingAccountWork =>
        _pendingAccountCreations.Count > 0 || _pendingDemotions.Count > 0 || _pendingPasswordResets.Count > 0;

    public bool IsChildMarked(string username) => MarkedChildUsernames.Contains(username);

    public bool IsPendingCreation(string username) =>
        _pendingAccountCreations.Any(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    public bool IsPendingDemotion(string username) => _pendingDemotions.Contains(username);

    /// <summary>Marks or unmarks <paramref name="username"/> as a Child. The
    /// current user's own account is never marked.</summary>
    public void SetChildMarked(string username, bool marked)
    {
        // null throws ArgumentNullException; empty or whitespace throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        if (marked)
        {
            // Only an account listed in Accounts can be recognised as the current user; an
            // unlisted username is marked as given.
            var account = Accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
            if (account is not null && account.IsCurrentUser)
                return;
            MarkedChildUsernames.Add(username);
            return;
        }
        // Unmarking has no current-user restriction.
        MarkedChildUsernames.Remove(username);
    }

    /// <summary>
    /// Draft name for a child account the admin is creating via the
    /// Accounts page's inline "+ Create new child account" form — validated by
    /// <see cref="NewChildAccountValidationError"/>.
    /// </summary>
    public string NewChildUsername { get; set; } = string.Empty;

    /// <summary>See <see cref="NewChildUsername"/>.</summary>
    public string NewChildPassword { get; set; } = string.Empty;

    /// <summary>See <see cref="NewChildUsername"/>.</summary>
    public string NewChildPasswordConfirm { get; set; } = string.Empty;

    /// <summary>Queues a child-account creation for the wizard's end-of-flow
    /// flush.</summary>
    public void QueueChildAccountCreation(string username, string? password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        // Trimmed before storing so the queued name, the Accounts entry and the Child mark all
        // match the trimmed name NewChildAccountValidationError checks.
        username = username.Trim();

        // Only null or "" become a passwordless account; a whitespace password is kept as given.
        _pendingAccountCreations.Add(new PendingChildAccount(username, string.IsNullOrEmpty(password) ? null : password));

        // Shown in Accounts immediately (before it exists on Windows) so the
        // page's own per-user checkbox list picks it up like any other
        // account — it can't be an admin that does not exist yet.
        Accounts = Accounts.Append(new UserAccountInfo
        {
            Username = username,
            FullName = null,
            IsAdministrator = false,
            IsEnabled = true,
            IsCurrentUser = false,
            IsBuiltIn = false,
        }).ToList();

        // The Child mark is deferred too: this set lives in memory only until
        // the end-of-flow flush.
        MarkedChildUsernames.Add(username);
        // The form is reset because the name is now in Accounts; left in NewChildUsername, the
        // validator would report that it already exists.
        IsCreatingChildAccount = false;
        NewChildUsername = string.Empty;
        NewChildPassword = string.Empty;
        NewChildPasswordConfirm = string.Empty;
    }

    /// <summary>
    /// Queues a demotion (removal from Administrators) for the end-of-flow
    /// flush — no call to Windows happens here. A demotion of an account that
    /// is itself only queued for creation is not recorded.
    /// </summary>
    public void QueueDemotion(string username)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);

        // An account only queued for creation is created as a non-administrator, so there is no
        // demotion to record; the snapshot below is still updated.
        if (!IsPendingCreation(username))
            _pendingDemotions.Add(username);

        // Reflect the demotion onto the in-memory Accounts snapshot so the
        // Accounts page treats the account as what it now is — nothing
        // writes to Windows until the wizard's final flush.
        Accounts = Accounts.Select(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase)
            ? a with { IsAdministrator = false }
            : a).ToList();
    }

    /// <summary>
    /// True when <paramref name="username"/> has a queued, not-yet-applied
    /// password reset (see <see cref="QueuePasswordReset"/>).
    /// </summary>
    public bool IsPendingPasswordReset(string username) =>
        _pendingPasswordResets.Any(r => string.Equals(r.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Username the inline Reset Password form is currently editing — null
    /// when that form isn't open.
    /// </summary>
    public string? ResetPasswordTargetUsername { get; private set; }

    /// <summary>The new-password field's current value while that form is open
    /// — draft, not yet validated/queued (see <see cref="QueuePasswordReset"/>).</summary>
    public string ResetPasswordValue { get; set; } = string.Empty;

    /// <summary>The confirm field — see <see cref="ResetPasswordValue"/>.</summary>
    public string ResetPasswordConfirmValue { get; set; } = string.Empty;

    /// <summary>null when the form is ready to Confirm — not blank and
    /// matching.</summary>
    public string? ResetPasswordValidationError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ResetPasswordValue))
                return "Enter a new password.";
            if (ResetPasswordValue != ResetPasswordConfirmValue)
                return "Passwords don't match.";
            return null;
        }
    }

    public bool CanConfirmResetPassword => ResetPasswordValidationError is null;

    public void OpenResetPassword(string username)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        // Opening the form for an account discards any draft typed for a previous one.
        ResetPasswordTargetUsername = username;
        ResetPasswordValue = string.Empty;
        ResetPasswordConfirmValue = string.Empty;
    }

    public void CancelResetPassword()
    {
        ResetPasswordTargetUsername = null;
        ResetPasswordValue = string.Empty;
        ResetPasswordConfirmValue = string.Empty;
    }

    /// <summary>
    /// Queues a password reset for the end-of-flow flush — same deferral
    /// rationale as <see cref="QueueChildAccountCreation"/>. A second confirm
    /// for the same <paramref name="username"/> replaces the first pending
    /// value rather than stacking both.
    /// </summary>
    public void QueuePasswordReset(string username, string newPassword)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(newPassword);

        // Remove-then-add keeps at most one pending reset per username, compared
        // case-insensitively.
        _pendingPasswordResets.RemoveAll(r => string.Equals(r.Username, username, StringComparison.OrdinalIgnoreCase));
        _pendingPasswordResets.Add(new PendingPasswordReset(username, newPassword));
        // Closing the form also clears its draft fields so the queued password doesn't linger in
        // them.
        CancelResetPassword();
    }

    /// <summary>
    /// Called after the queued account work has been applied, so that the
    /// applied creations, demotions and password resets aren't queued again.
    /// </summary>
    public void MarkAccountWorkApplied(
        IEnumerable<string> createdUsernames,
        IEnumerable<string> demotedUsernames,
        IEnumerable<string>? passwordResetUsernames = null)
    {
        // Only the usernames reported as applied leave the queues; the rest stay queued for
        // another attempt. MarkedChildUsernames isn't touched.
        foreach (var username in createdUsernames)
            _pendingAccountCreations.RemoveAll(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

        foreach (var username in demotedUsernames)
            _pendingDemotions.Remove(username);

        // A null list of reset usernames removes no pending resets.
        foreach (var username in passwordResetUsernames ?? Enumerable.Empty<string>())
            _pendingPasswordResets.RemoveAll(r => string.Equals(r.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when at least one marked Child account is an
    /// administrator.</summary>
    public bool HasAnyMarkedAdminChild =>
        Accounts.Any(a => MarkedChildUsernames.Contains(a.Username) && a.IsAdministrator);

    /// <summary>True when at least one account is marked as a Child.</summary>
    public bool HasAnyMarkedChild
        => MarkedChildUsernames.Count > 0;

    public bool ShowNoChildWarning => !HasAnyMarkedChild;

    /// <summary>The other non-built-in, not-Child-marked administrator
    /// accounts on the device besides the current user.</summary>
    public IReadOnlyList<UserAccountInfo> OtherAdminAccounts =>
        Accounts.Where(a => a.IsAdministrator && !a.IsCurrentUser && !a.IsBuiltIn && !IsChildMarked(a.Username)).ToList();

    /// <summary>See <see cref="OtherAdminAccounts"/>.</summary>
    public bool ShowOtherAdminAccountsWarning => OtherAdminAccounts.Count > 0;

    // ── Account-creation mini-flow state ────────────────────────────────────

    /// <summary>True while the Accounts page's inline "+ Create new child
    /// account…" form is expanded — disposable form state.</summary>
    public bool IsCreatingChildAccount { get; set; }

    /// <summary>Live validation for the inline creation form — null when
    /// <see cref="NewChildUsername"/> and the passwords are valid and
    /// <see cref="CanCreateChildAccount"/> should be true.</summary>
    public string? NewChildAccountValidationError
    {
        get
        {
            var name = NewChildUsername.Trim();
            if (name.Length == 0)
                return "Enter a username.";
            if (!AccountGuard.IsValidUsername(name))
                return "That username isn't valid. Use up to 20 characters with no spaces or special characters.";
            // Accounts includes queued creations, so the same name can't be queued twice through
            // this form.
            if (Accounts.Any(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase)))
                return $"An account named '{name}' already exists.";

            // The password is optional; the match check runs only when a password was typed.
            if (!string.IsNullOrEmpty(NewChildPassword) && NewChildPassword != NewChildPasswordConfirm)
                return "Passwords don't match.";

            return null;
        }
    }

    public bool CanCreateChildAccount => NewChildAccountValidationError is null;

    // ── PIN ─────────────────────────────────────────────────────────────────

    /// <summary>null when the PIN step's input is acceptable. On a re-run an
    /// untouched PIN keeps the existing one.</summary>
    public string? PinValidationError
    {
        get
        {
            // Typing only the confirmation counts as entered, so on a re-run it triggers full
            // validation instead of keeping the existing PIN.
            var pinEntered = !string.IsNullOrEmpty(Pin) || !string.IsNullOrEmpty(PinConfirm);
            if (IsRerun && !pinEntered)
                return null;

            // Format comes before the match check, so a too-short PIN reports its length even when
            // the two fields differ.
            var formatError = ValidatePinFormat(Pin);
            if (formatError is not null)
                return formatError;
            if (Pin != PinConfirm)
                return "PINs don't match";
            return null;
        }
    }

    /// <summary>null when <paramref name="pin"/> is 4–8 digits.</summary>
    public static string? ValidatePinFormat(string pin)
    {
        // Length is tested before content. char.IsDigit is true for any Unicode decimal digit, not
        // only 0–9.
        if (pin.Length < 4 || pin.Length > 8)
            return "PIN must be 4–8 digits.";
        if (!pin.All(char.IsDigit))
            return "PIN must contain digits only.";
        return null;
    }

    /// <summary>True when the entered PIN is one of the easily guessed ones.</summary>
    public bool IsWeakPin => !string.IsNullOrEmpty(Pin) && WeakPins.Contains(Pin);

    /// <summary>True when this journey has a Browsers step but no separate
    /// Mode step.</summary>
    public bool ModeSharesBrowsersStep => HasStep(OnboardingStep.Browsers) && !HasStep(OnboardingStep.Mode);

    // ── Navigation ──────────────────────────────────────────────────────────

    public bool CanGoBack => CurrentStep != _stepOrder[0];

    /// <summary>Skip is offered only on the first step of a full journey.</summary>
    public bool CanSkip => !IsPrivafenIdOnly && !IsBrowserExtensionOnly && CurrentStep == _stepOrder[0];

    public bool CanFinish
    {
        get
        {
            // Each single-purpose journey finishes on its own step once its job is done: pairing
            // complete, or no unprotected browser left. The regular journey also needs a valid VPN
            // & Proxy choice at the Summary; journeys without a VPN & Proxy step satisfy it
            // through BlockVpnProxy's default of true unless it was changed.
            if (IsPrivafenIdOnly)
                return CurrentStep == OnboardingStep.PrivafenId && PrivafenIdPaired;
            if (IsBrowserExtensionOnly)
                return CurrentStep == OnboardingStep.BrowserExtension && UnprotectedBrowsers.Count == 0;
            return CurrentStep == OnboardingStep.Summary && VpnProxyChoiceValid;
        }
    }

    public void Next()
    {
        if (!CanGoNext)
            throw new InvalidOperationException($"Cannot advance past {CurrentStep}: guard failed.");
        // On the last step StepSkipping returns that same step, so CurrentStep doesn't change.
        CurrentStep = StepSkipping(CurrentStep, forward: true);
    }

    public void Back()
    {
        if (!CanGoBack)
            throw new InvalidOperationException("Already on the first step.");
        // CanGoBack has ruled out the first step, and Welcome is never skip-gated, so the backward
        // walk always has a step to land on.
        CurrentStep = StepSkipping(CurrentStep, forward: false);
    }

    /// <summary>The neighbouring step in the given direction, passing over
    /// skip-gated steps; stops at either end of the list.</summary>
    private OnboardingStep StepSkipping(OnboardingStep from, bool forward)
    {
        var index = Array.IndexOf(_stepOrder, from);
        var delta = forward ? 1 : -1;
        var target = index;
        // The walk keeps moving while the step it landed on is skip-gated. If the end of the list
        // comes first, it stays on the last index it reached, which can itself be skip-gated; with
        // no neighbour at all it returns from unchanged.
        do
        {
            var candidate = target + delta;
            if (candidate < 0 || candidate >= _stepOrder.Length)
                break;
            target = candidate;
        }
        while (ShouldSkip(_stepOrder[target]));
        return _stepOrder[target];
    }

    private bool ShouldSkip(OnboardingStep step)
    {
        // With no other administrators there is nothing for this step to show.
        if (step == OnboardingStep.OtherAdminAccounts && OtherAdminAccounts.Count == 0)
            return true;

        // On a dedicated-child device Accounts is passed over only after the host has loaded the
        // list and it already holds an enabled, non-built-in standard account; before loading, the
        // step is never skipped.
        if (step == OnboardingStep.Accounts
            && PrivafenIdMode == PrivafenIdDeviceMode.DedicatedChild
            && AccountsLoaded
            && !AccountsNeedAttention)
            return true;

        if (WasSkipped)
        {
            var index = Array.IndexOf(_stepOrder, step);
            // After Skip, every step from index 2 up to the one before Pin is passed over, so
            // Welcome and DeviceUser stay reachable. In the individual order Pin is at index 7, so
            // Accounts, OtherAdminAccounts, Browsers, PrivafenBrowser and BrowserExtension
            // (indices 2–6) are hidden; in the fleet order only BrowserExtension (index 2) is.
            // With no Pin step in the list IndexOf gives -1 and nothing is skipped here.
            if (index > 1 && index < Array.IndexOf(_stepOrder, OnboardingStep.Pin))
                return true;
        }

        return step == OnboardingStep.VpnProxy
            && PrivafenIdMode is PrivafenIdDeviceMode.DedicatedChild or PrivafenIdDeviceMode.Fleet;
    }

    /// <summary>Jumps to <paramref name="step"/>; jumping forward requires the
    /// current step's guard to pass.</summary>
    public void GoTo(OnboardingStep step)
    {
        var targetIndex = Array.IndexOf(_stepOrder, step);
        // Steps outside this instance's list are rejected, e.g. Browsers in a fleet journey.
        if (targetIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(step), step, "Not a wizard step.");

        var currentIndex = Array.IndexOf(_stepOrder, CurrentStep);
        // A backward jump is always allowed. A forward jump checks only the current step's guard,
        // not those of the steps passed over, and ShouldSkip isn't consulted, so the target may be
        // skip-gated.
        if (targetIndex > currentIndex && !CanGoNext)
            throw new InvalidOperationException($"Cannot jump forward from {CurrentStep}: guard failed.");

        CurrentStep = step;
    }

    /// <summary>Applies the recommended preset and moves on to the device/user
    /// step; the steps between it and the PIN step are then skipped.</summary>
    public void Skip()
    {
        if (!CanSkip)
            throw new InvalidOperationException("Skip is only available on the first step.");

        SafeInternetEnabled = true;
        BlockVpnProxy = true;
        // Cleared so an earlier bypass acknowledgement doesn't outlive the preset, which blocks
        // VPN & proxy anyway.
        VpnProxyBypassAcknowledged = false;
        BlockIncompatibleBrowsers = true;
        Mode = ProtectionMode.Off;
        // The preset's mode is the parent's choice, so a later device-mode change keeps it.
        _modeDefaulted = false;
        UninstallProtectionEnabled = true;
        // WasSkipped is never reset, so going Back to Welcome keeps the pre-PIN steps hidden; Skip
        // from there reapplies the same preset.
        WasSkipped = true;
        // Set directly rather than through Next, so the Welcome step's guard isn't consulted.
        CurrentStep = OnboardingStep.DeviceUser;
    }
}
