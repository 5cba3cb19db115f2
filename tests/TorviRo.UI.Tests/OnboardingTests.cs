/*
 * Tests OnboardingFinish.ApplyAsync against FakeGuard. It applies the chosen config sections at
 * the revision GetConfig returns, then sends queued account work in order: creations, demotions,
 * then password resets. Setup is recorded in FileOnboardingStateStore only once every part has
 * succeeded. A refused apply sends no account work, and a retried Finish sends only what has not
 * yet gone through. The other tests cover how the device mode picks the journey, the Skip preset,
 * PIN checks, account queueing and the single-purpose journeys.
 */
using System.Text.Json;
using TorviRo.Common.Accounts;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.UI.Onboarding;
using TorviRo.UI.Services;
using static TorviRo.UI.Onboarding.OnboardingStep;

namespace TorviRo.UI.Tests;

public class OnboardingTests
{
    /// <summary>Answers what Finish calls, noting each call; usernames in Failing are refused, a call for one in Throwing throws once.</summary>
    private sealed class FakeGuard : IGuardClient
    {
        /// <summary>
        /// Each call is recorded with its session token, in the order Finish made it.
        /// </summary>
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Account calls for these usernames answer ERR_INVALID instead of Ok.
        /// </summary>
        public HashSet<string> Failing { get; } = [];
        /// <summary>
        /// Remove empties the entry on the first call, so a retry for the same user succeeds.
        /// </summary>
        public HashSet<string> Throwing { get; } = [];
        public string ApplyStatus { get; set; } = "Ok";
        /// <summary>
        /// Keeps only the sections from the most recent apply.
        /// </summary>
        public IReadOnlyDictionary<string, JsonElement>? Sections { get; private set; }
        /// <summary>
        /// A single shared exception is thrown by every member that Finish must never call.
        /// </summary>
        private static readonly NotSupportedException Unused = new();

        public Task<GuardConfig> GetConfigAsync()
            => Task.FromResult(new GuardConfig { Revision = 4, CategoryRules = [new() { Category = "ads", Action = RuleAction.Block }] });

        public Task<ApplyConfigSectionsResponse> ApplySectionsAsync(long baseRevision, IReadOnlyDictionary<string, JsonElement> sections, string? sessionToken = null)
        {
            Calls.Add($"apply {baseRevision} {sessionToken}");
            Sections = sections;
            return Task.FromResult(new ApplyConfigSectionsResponse { Status = ApplyStatus });
        }

        private string Note(string call, string username, string token)
        {
            // The call is recorded before any failure, so refused and throwing calls still show up
            // in Calls.
            Calls.Add($"{call} {token}");
            if (Throwing.Remove(username))
            {
                throw new IOException("Broken pipe");
            }

            return Failing.Contains(username) ? "ERR_INVALID" : "Ok";
        }

        public Task<CreateChildAccountResponse> CreateChildAccountAsync(string username, string? password, string sessionToken)
            => Task.FromResult(new CreateChildAccountResponse { Status = Note($"create {username}:{password}", username, sessionToken) });

        public Task<DemoteAccountToStandardResponse> DemoteAccountToStandardAsync(string username, string sessionToken)
            => Task.FromResult(new DemoteAccountToStandardResponse { Status = Note($"demote {username}", username, sessionToken) });

        public Task<ResetAccountPasswordResponse> ResetAccountPasswordAsync(string username, string newPassword, string sessionToken)
            => Task.FromResult(new ResetAccountPasswordResponse { Status = Note($"reset {username}:{newPassword}", username, sessionToken) });

        public Task<UnlockPinResponse> UnlockAsync(string pin) => throw Unused;
        public Task<BeginPrivafenIdPairingResponse> BeginPrivafenIdPairingAsync(string sessionToken, PrivafenIdDeviceMode mode, string childName, string lockPin, string deviceName) => throw Unused;
        public Task<GetPrivafenIdPairingStatusResponse> GetPrivafenIdPairingStatusAsync() => throw Unused;
        public Task<CancelPrivafenIdPairingResponse> CancelPrivafenIdPairingAsync() => throw Unused;
        public Task<GetPrivafenIdAuthStateResponse> GetPrivafenIdAuthStateAsync(CancellationToken cancellationToken = default) => throw Unused;
        public Task<PreviewFleetEnrollmentResponse> PreviewFleetEnrollmentAsync(string code, string sessionToken) => throw Unused;
        public Task<JoinFleetResponse> JoinFleetAsync(string code, string? personId, string? personName, string sessionToken) => throw Unused;
        public Task<ListUserAccountsResponse> ListUserAccountsAsync() => throw Unused;
        public Task<GetBrowserExtensionStatusResponse> GetBrowserExtensionStatusAsync() => throw Unused;
    }

    private static UserAccountInfo Account(string name, bool admin, bool current = false)
        => new() { Username = name, IsAdministrator = admin, IsEnabled = true, IsCurrentUser = current, IsBuiltIn = false };

    [Fact]
    public async Task Finish_applies_the_choices_then_the_account_work_and_records_setup_once_all_is_done()
    {
        var machine = new OnboardingStateMachine { PrivafenIdMode = PrivafenIdDeviceMode.Shared, Mode = ProtectionMode.AllowListOnly, SafeInternetEnabled = false };
        (machine.BlockVpnProxy, machine.VpnProxyBypassAcknowledged) = (false, true);
        machine.Accounts = [Account("dad", admin: true), Account("sam", admin: false)];
        machine.SetChildMarked("sam", true);
        machine.QueueChildAccountCreation("kid", "pw");
        machine.QueueDemotion("dad");
        machine.QueuePasswordReset("sam", "new1");
        // The first apply is refused as locked, and the demotion of "dad" is set to fail.
        var guard = new FakeGuard { ApplyStatus = "ERR_LOCKED", Failing = { "dad" } };
        // A fresh temporary directory gives each test its own completion file.
        var store = new FileOnboardingStateStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "done"));

        // A refused apply sends no account work.
        Assert.Equal("ERR_LOCKED", await OnboardingFinish.ApplyAsync(guard, machine, store, "t0"));
        guard.ApplyStatus = "Ok";
        // Account work runs even after an earlier call fails. The reset after the failed demotion
        // is still sent, and the demotion's ERR_INVALID is what gets returned.
        Assert.Equal("ERR_INVALID", await OnboardingFinish.ApplyAsync(guard, machine, store, "t1"));

        Assert.Equal(["apply 4 t0", "apply 4 t1", "create kid:pw t1", "demote dad t1", "reset sam:new1 t1"], guard.Calls);
        Assert.Equal("AllowListOnly", guard.Sections!["mode"].GetString());
        // Consent to allow VPNs turns the vpn and tor rules into allows, placed after the existing
        // ads rule.
        Assert.Equal(["ads:Block", "vpn:Allow", "tor:Allow"], guard.Sections["categoryRules"].EnumerateArray()
            .Select(r => $"{r.GetProperty("category").GetString()}:{r.GetProperty("action").GetString()}"));
        Assert.False(guard.Sections["safeInternetEnabled"].GetBoolean());
        // The child list includes both the pending creation and the marked existing account; the
        // order is not fixed, hence the sort.
        Assert.Equal(["kid", "sam"], guard.Sections["childUsernames"].EnumerateArray().Select(u => u.GetString()).Order());
        // The store is not marked complete while a demotion is still outstanding.
        Assert.False(store.IsCompleted);

        guard.Failing.Clear();
        guard.Calls.Clear();
        Assert.Equal("Ok", await OnboardingFinish.ApplyAsync(guard, machine, store, "t2"));
        // The creation and the reset were marked applied earlier, so only the failed demotion is
        // sent again.
        Assert.Equal(["apply 4 t2", "demote dad t2"], guard.Calls);
        Assert.True(store.IsCompleted);
    }

    [Fact]
    public async Task A_Finish_retried_after_a_call_threw_sends_only_what_had_not_gone_through()
    {
        var machine = new OnboardingStateMachine { PrivafenIdMode = PrivafenIdDeviceMode.Shared, Mode = ProtectionMode.AllowListOnly };
        machine.Accounts = [Account("dad", admin: true)];
        machine.QueueChildAccountCreation("kid", null);
        machine.QueueDemotion("dad");
        var guard = new FakeGuard { Throwing = { "dad" } };
        var store = new FileOnboardingStateStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "done"));

        // An exception from an account call propagates out of ApplyAsync.
        await Assert.ThrowsAsync<IOException>(() => OnboardingFinish.ApplyAsync(guard, machine, store, "t1"));
        guard.Calls.Clear();

        Assert.Equal("Ok", await OnboardingFinish.ApplyAsync(guard, machine, store, "t1"));
        // The child account was created before the throw, so the retry sends only the apply and
        // the demotion.
        Assert.Equal(["apply 4 t1", "demote dad t1"], guard.Calls);
        Assert.True(store.IsCompleted);
    }

    [Fact]
    public void The_device_mode_picks_the_journey_and_empty_steps_are_passed_over()
    {
        var machine = new OnboardingStateMachine();
        machine.Next();
        // From DeviceUser, Next throws while no device mode is chosen.
        Assert.Throws<InvalidOperationException>(machine.Next);

        machine.PrivafenIdMode = PrivafenIdDeviceMode.Fleet;
        Assert.Equal([Welcome, DeviceUser, BrowserExtension, Pin, PrivafenId, Summary], machine.VisibleSteps);
        Assert.Equal(ProtectionMode.Off, machine.Mode);
        // Browsers is outside the fleet journey, so GoTo throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => machine.GoTo(Browsers));

        // Leaving the fleet takes its mode back; a loaded standard account lets Accounts be passed over.
        machine.PrivafenIdMode = PrivafenIdDeviceMode.DedicatedChild;
        (machine.Accounts, machine.AccountsLoaded) = ([Account("sam", admin: false)], true);
        Assert.Null(machine.Mode);
        // With the accounts loaded and only a standard account, Accounts is not visible.
        Assert.Equal([Welcome, DeviceUser, BrowserExtension, Mode, Pin, PrivafenId, Summary], machine.VisibleSteps);
        machine.Next();
        // Next from Welcome lands on BrowserExtension, since DeviceUser already has its mode.
        Assert.Equal(BrowserExtension, machine.CurrentStep);
    }

    [Fact]
    public void Skip_takes_the_preset_and_hides_the_steps_before_the_pin()
    {
        var machine = new OnboardingStateMachine { BlockVpnProxy = false };
        // Even with no existing rules, allowing without consent throws.
        Assert.Throws<InvalidOperationException>(() => machine.BuildVpnProxyCategoryRules([]));

        // Skip resets BlockVpnProxy to true, as the assertion below shows.
        machine.Skip();
        machine.PrivafenIdMode = PrivafenIdDeviceMode.Shared;
        machine.Next();

        Assert.Equal((Pin, (ProtectionMode?)ProtectionMode.Off, true, false), (machine.CurrentStep, machine.Mode, machine.BlockVpnProxy, machine.CanSkip));
        // The skipped steps are hidden; Pin, PrivafenId, VpnProxy and Summary remain.
        Assert.Equal([Welcome, DeviceUser, Pin, PrivafenId, VpnProxy, Summary], machine.VisibleSteps);
    }

    [Fact]
    public void The_pin_is_checked_for_format_then_match_and_a_rerun_may_keep_the_old_one()
    {
        var machine = new OnboardingStateMachine { Pin = "12a4", PinConfirm = "12a4" };
        // The format is checked before the match, so a matching "12a4" still fails.
        Assert.Equal("PIN must contain digits only.", machine.PinValidationError);
        (machine.Pin, machine.PinConfirm) = ("123", "999");
        Assert.Equal("PIN must be 4–8 digits.", machine.PinValidationError);
        (machine.Pin, machine.PinConfirm) = ("1234", "1243");
        Assert.Equal("PINs don't match", machine.PinValidationError);
        machine.PinConfirm = "1234";
        Assert.True(machine.PinValidationError is null && machine.IsWeakPin);
        // On a rerun, an empty PIN is accepted.
        Assert.Null(new OnboardingStateMachine(isRerun: true).PinValidationError);
    }

    [Fact]
    public void Account_work_is_queued_and_a_child_that_is_an_administrator_holds_the_step()
    {
        var machine = new OnboardingStateMachine { Accounts = [Account("me", admin: true, current: true), Account("sam", admin: true)] };
        // The current user cannot be marked, so only "sam" counts.
        machine.SetChildMarked("me", true);
        machine.SetChildMarked("sam", true);
        Assert.Equal(["sam"], machine.MarkedChildUsernames);
        Assert.True(machine.HasAnyMarkedAdminChild);

        machine.QueueDemotion("sam");
        machine.NewChildUsername = "SAM";
        // The existing "sam" makes "SAM" taken, since names are compared without regard to case.
        Assert.Equal("An account named 'SAM' already exists.", machine.NewChildAccountValidationError);
        machine.QueueChildAccountCreation(" kid ", "");
        // "kid" exists only as a pending creation, so no demotion is queued for it.
        machine.QueueDemotion("kid");
        machine.QueuePasswordReset("sam", "a");
        machine.QueuePasswordReset("SAM", "b");

        // The queued demotion of "sam" clears the administrator-child hold.
        Assert.False(machine.HasAnyMarkedAdminChild);
        Assert.Equal([new PendingChildAccount("kid", null)], machine.PendingAccountCreations);
        Assert.Equal(["sam"], machine.PendingDemotions);
        Assert.Equal([new PendingPasswordReset("SAM", "b")], machine.PendingPasswordResets);
        // A queued creation is marked as a child.
        Assert.True(machine.IsChildMarked("kid"));
    }

    [Fact]
    public void The_single_purpose_journeys_finish_on_their_own_step()
    {
        var pairing = OnboardingStateMachine.ForPrivafenIdOnly(PrivafenIdDeviceMode.Shared);
        Assert.Equal((PrivafenId, false, false), (pairing.CurrentStep, pairing.CanSkip, pairing.CanFinish));
        pairing.PrivafenIdPaired = true;
        Assert.True(pairing.CanFinish);

        var fix = OnboardingStateMachine.ForBrowserExtensionFix();
        fix.BrowserExtensionChecks = [new BrowserExtensionCheck("Google Chrome", "chrome", "chrome.exe", true, false)];
        fix.BrowserExtensionGapAcknowledged = true;
        // An acknowledged gap lets Next pass but does not let the journey finish.
        Assert.True(fix.CanGoNext && !fix.CanFinish);
        fix.BrowserExtensionChecks = [new BrowserExtensionCheck("Google Chrome", "chrome", "chrome.exe", true, true)];
        // Once the check's last flag is true, the fix journey can finish.
        Assert.True(fix.CanFinish);
    }
}
