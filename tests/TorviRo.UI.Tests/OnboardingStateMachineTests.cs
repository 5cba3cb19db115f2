/*
 * Tests OnboardingStateMachine. The device mode decides which steps are visible, and guards hold
 * Next until each step has what it needs. The tests also cover what Skip presets, the order of PIN
 * and account-name checks, how queued account work is merged and cleared, and how VPN and proxy
 * category rules are built. Walk drives Next until Summary or a failing guard, so each assertion
 * lists the steps visited and the step where the journey stopped.
 */
using TorviRo.Common.Accounts;
using TorviRo.Common.Configuration;
using TorviRo.Common.PrivafenId;
using TorviRo.UI.Onboarding;
using static TorviRo.UI.Onboarding.OnboardingStep;

namespace TorviRo.UI.Tests;

public class OnboardingStateMachineTests
{
    /// <summary>
    /// Every account built here is enabled and not built-in; only the admin and current-user flags
    /// vary.
    /// </summary>
    private static UserAccountInfo Account(string name, bool admin = false, bool current = false) =>
        new() { Username = name, IsAdministrator = admin, IsEnabled = true, IsCurrentUser = current, IsBuiltIn = false };

    /// <summary>Presses Next until the Summary or a guard that fails; returns the steps stood on.</summary>
    private static List<OnboardingStep> Walk(OnboardingStateMachine machine)
    {
        // The starting step is included, so a result like [Welcome, DeviceUser] means the walk
        // began on Welcome and stopped on DeviceUser.
        var steps = new List<OnboardingStep> { machine.CurrentStep };
        while (machine.CurrentStep != Summary && machine.CanGoNext)
        {
            machine.Next();
            steps.Add(machine.CurrentStep);
        }

        return steps;
    }

    [Fact]
    public void The_regular_journey_stops_at_each_step_until_it_has_what_it_needs()
    {
        var machine = new OnboardingStateMachine { Accounts = [Account("parent", admin: true, current: true), Account("kid")] };

        // The walk stops on DeviceUser because no device mode has been chosen yet.
        Assert.Equal([Welcome, DeviceUser], Walk(machine));
        machine.PrivafenIdMode = PrivafenIdDeviceMode.Shared;
        machine.SetChildMarked("kid", true);
        // With a device mode set and a child marked, the walk passes Accounts and stops on
        // Browsers, which waits for a protection mode.
        Assert.Equal([DeviceUser, Accounts, Browsers], Walk(machine));
        machine.Mode = ProtectionMode.BlockSelected;
        // The walk stops on Pin because no PIN has been entered.
        Assert.Equal([Browsers, PrivafenBrowser, BrowserExtension, Pin], Walk(machine));
        machine.Pin = machine.PinConfirm = "2468";
        Assert.Equal([Pin, PrivafenId, VpnProxy, Summary], Walk(machine));

        // On Summary the journey can finish, but there is no further step.
        Assert.Equal((true, false), (machine.CanFinish, machine.CanGoNext));
    }

    [Fact]
    public void A_dedicated_child_device_passes_over_settled_accounts_and_asks_for_the_mode()
    {
        var machine = new OnboardingStateMachine { PrivafenIdMode = PrivafenIdDeviceMode.DedicatedChild, Accounts = [Account("kid")] };
        // Until the accounts are loaded, Accounts stays visible even on a dedicated child device.
        Assert.Contains(Accounts, machine.VisibleSteps);
        machine.AccountsLoaded = true;

        // Once loaded with only a standard account, Accounts is passed over. Browsers and
        // PrivafenBrowser are not in this journey, and the walk stops on Mode.
        Assert.Equal([Welcome, DeviceUser, BrowserExtension, Mode], Walk(machine));
        machine.Mode = ProtectionMode.AllowListOnly;
        machine.Pin = machine.PinConfirm = "13579";
        // This journey has no VpnProxy step, so Pin and PrivafenId lead straight to Summary.
        Assert.Equal([Mode, Pin, PrivafenId, Summary], Walk(machine));
    }

    [Fact]
    public void A_fleet_device_gets_a_default_mode_and_waits_for_pairing()
    {
        var machine = new OnboardingStateMachine { PrivafenIdMode = PrivafenIdDeviceMode.Fleet, Pin = "8642", PinConfirm = "8642" };
        // Choosing the fleet mode fills in Off as the protection mode.
        Assert.Equal(ProtectionMode.Off, machine.Mode);

        // The walk stops on PrivafenId until pairing is done.
        Assert.Equal([Welcome, DeviceUser, BrowserExtension, Pin, PrivafenId], Walk(machine));
        machine.PrivafenIdPaired = true;
        machine.Next();
        Assert.True(machine.CanFinish);

        machine.PrivafenIdMode = PrivafenIdDeviceMode.Shared;
        // Leaving the fleet takes back the default mode and leaves it unset.
        Assert.Null(machine.Mode);
    }

    [Fact]
    public void Skip_applies_the_preset_and_hides_the_steps_before_the_PIN()
    {
        // These are set away from the preset so the assertions below show that Skip overwrites
        // them.
        var machine = new OnboardingStateMachine { PrivafenIdMode = PrivafenIdDeviceMode.Fleet, BlockVpnProxy = false, VpnProxyBypassAcknowledged = true, SafeInternetEnabled = false };

        machine.Skip();
        // The preset's mode is the parent's choice, not the fleet default a mode change takes back.
        machine.PrivafenIdMode = PrivafenIdDeviceMode.Shared;

        Assert.Equal((true, true, false, ProtectionMode.Off), (machine.SafeInternetEnabled, machine.BlockVpnProxy, machine.VpnProxyBypassAcknowledged, machine.Mode));
        // Skip leaves the machine on DeviceUser, and Next from there goes straight to Pin.
        Assert.Equal([DeviceUser, Pin], Walk(machine));
        machine.Back();
        Assert.Equal((DeviceUser, false), (machine.CurrentStep, machine.CanSkip));
        // Once used, Skip is not offered again, even back on DeviceUser, and calling it throws.
        Assert.Throws<InvalidOperationException>(machine.Skip);
    }

    [Fact]
    public void The_single_purpose_journeys_keep_to_their_own_steps()
    {
        var pairing = OnboardingStateMachine.ForPrivafenIdOnly();
        // With no mode given, this journey starts on DeviceUser to ask for one.
        Assert.Equal((DeviceUser, false), (pairing.CurrentStep, pairing.CanSkip));
        pairing.PrivafenIdMode = PrivafenIdDeviceMode.DedicatedChild;
        pairing.Next();
        Assert.Equal((PrivafenId, false), (pairing.CurrentStep, pairing.CanFinish));
        pairing.PrivafenIdPaired = true;
        Assert.True(pairing.CanFinish);

        var preset = OnboardingStateMachine.ForPrivafenIdOnly(PrivafenIdDeviceMode.Fleet);
        Assert.Equal((PrivafenId, false), (preset.CurrentStep, preset.CanGoNext));
        // A step outside the journey cannot be reached, and GoTo throws
        // ArgumentOutOfRangeException rather than InvalidOperationException.
        Assert.Throws<ArgumentOutOfRangeException>(() => preset.GoTo(Browsers));

        var fix = OnboardingStateMachine.ForBrowserExtensionFix();
        // The fix journey is a rerun that starts on BrowserExtension, has no way back, and can
        // finish when there are no checks.
        Assert.Equal((BrowserExtension, true, false, true), (fix.CurrentStep, fix.IsRerun, fix.CanGoBack, fix.CanFinish));
    }

    [Fact]
    public void Guards_hold_admin_children_unchosen_browsers_unprotected_browsers_and_unconsented_VPNs()
    {
        var machine = new OnboardingStateMachine { PrivafenIdMode = PrivafenIdDeviceMode.Shared, Accounts = [Account("kid", admin: true)] };
        machine.GoTo(Accounts);
        machine.SetChildMarked("kid", true);
        // GoTo refuses to jump past a guard that fails; here the marked child is still an
        // administrator.
        Assert.Throws<InvalidOperationException>(() => machine.GoTo(Summary));
        // Queueing the demotion is enough to release the Accounts guard.
        machine.QueueDemotion("kid");
        machine.GoTo(Browsers);

        machine.Mode = ProtectionMode.Off;
        // Null means the question is unanswered, which holds the step; an explicit false lets it
        // pass.
        machine.BlockIncompatibleBrowsers = null;
        Assert.False(machine.CanGoNext);
        machine.BlockIncompatibleBrowsers = false;
        machine.GoTo(BrowserExtension);

        // A check whose last flag is false holds the step until the gap is acknowledged.
        machine.BrowserExtensionChecks = [new("Google Chrome", "chrome", "chrome.exe", true, false)];
        Assert.False(machine.CanGoNext);
        machine.BrowserExtensionGapAcknowledged = true;
        machine.GoTo(VpnProxy);

        machine.BlockVpnProxy = false;
        // Allowing VPNs and proxies holds the step until the bypass is acknowledged.
        Assert.False(machine.CanGoNext);
        machine.VpnProxyBypassAcknowledged = true;
        Assert.True(machine.CanGoNext);
    }

    [Fact]
    public void The_PIN_format_is_checked_before_the_match_and_a_weak_PIN_still_passes()
    {
        // "123" also differs from its confirmation, yet the length error is reported first.
        var machine = new OnboardingStateMachine { Pin = "123", PinConfirm = "999" };
        Assert.Equal("PIN must be 4–8 digits.", machine.PinValidationError);
        machine.Pin = "123456789";
        Assert.Equal("PIN must be 4–8 digits.", machine.PinValidationError);
        // The length is valid here, so the digits-only rule is what fails.
        machine.Pin = "12a4";
        Assert.Equal("PIN must contain digits only.", machine.PinValidationError);
        machine.Pin = "2580";
        Assert.Equal("PINs don't match", machine.PinValidationError);
        machine.Pin = machine.PinConfirm = "1234";
        // A weak PIN such as 1234 raises no error; it is only flagged.
        Assert.Equal((null, true), (machine.PinValidationError, machine.IsWeakPin));

        var rerun = new OnboardingStateMachine(isRerun: true);
        // On a rerun, leaving both fields empty is accepted and keeps the existing PIN.
        Assert.Null(rerun.PinValidationError);
        rerun.PinConfirm = "1";
        // Typing in either field starts the checks again.
        Assert.NotNull(rerun.PinValidationError);
    }

    [Theory]
    [InlineData(" ", "", "Enter a username.")]
    [InlineData("sam smith", "", "isn't valid")]
    [InlineData("abcdefghijklmnopqrstu", "", "isn't valid")]
    [InlineData("sam.", "", "isn't valid")]
    [InlineData(" KID ", "", "already exists")]
    [InlineData("sam", "secret", "don't match")]
    [InlineData("sam_2.b", "", null)]
    public void A_new_child_account_needs_a_free_valid_name_and_matching_passwords(string name, string password, string? error)
    {
        var machine = new OnboardingStateMachine { Accounts = [Account("kid")], NewChildUsername = name, NewChildPassword = password };

        Assert.Equal(error is null, machine.CanCreateChildAccount);
        // When no error is expected, this Contains check always passes, so the valid case rests on
        // CanCreateChildAccount above.
        Assert.Contains(error ?? string.Empty, machine.NewChildAccountValidationError ?? string.Empty);
    }

    [Fact]
    public void Account_work_stays_queued_until_it_is_marked_applied()
    {
        var machine = new OnboardingStateMachine { Accounts = [Account("parent", admin: true, current: true), Account("kid", admin: true)] };
        // Marking the current user as a child is ignored; only "sam" ends up marked.
        machine.SetChildMarked("parent", true);
        // The name is trimmed, the empty password is stored as null, and the new account is marked
        // as a child.
        machine.QueueChildAccountCreation(" sam ", "");
        machine.QueueDemotion("kid");
        // "SAM" is only a pending creation, not an existing administrator, so no demotion is
        // queued for it.
        machine.QueueDemotion("SAM");
        machine.OpenResetPassword("kid");
        machine.ResetPasswordValue = "first";
        // With only the first field filled, the reset is refused as a mismatch.
        Assert.Equal("Passwords don't match.", machine.ResetPasswordValidationError);
        machine.QueuePasswordReset("kid", "first");
        // A second reset for the same account, matched without regard to case, replaces the first
        // and keeps its own spelling.
        machine.QueuePasswordReset("KID", "second");

        Assert.Equal([new PendingChildAccount("sam", null)], machine.PendingAccountCreations);
        Assert.Equal(["kid"], machine.PendingDemotions);
        Assert.Equal([new PendingPasswordReset("KID", "second")], machine.PendingPasswordResets);
        Assert.Equal(["sam"], machine.MarkedChildUsernames);
        // The queued demotion already shows in Accounts, where "kid" is no longer an
        // administrator.
        Assert.Equal(["parent"], machine.Accounts.Where(a => a.IsAdministrator).Select(a => a.Username));
        // Queueing a reset clears the open reset form.
        Assert.Equal((null, ""), (machine.ResetPasswordTargetUsername, machine.ResetPasswordValue));

        // Applied names match without regard to case; resets are still pending, so
        // HasPendingAccountWork stays true.
        machine.MarkAccountWorkApplied(["SAM"], ["kid"]);
        Assert.Equal((0, 0, true), (machine.PendingAccountCreations.Count, machine.PendingDemotions.Count, machine.HasPendingAccountWork));
        // The third list clears resets, and with it the last pending work.
        machine.MarkAccountWorkApplied([], [], ["kid"]);
        Assert.False(machine.HasPendingAccountWork);
    }

    [Fact]
    public void VPN_and_proxy_rules_replace_their_own_and_allowing_them_needs_consent()
    {
        static CategoryRule Rule(string category, RuleAction action) => new() { Category = category, Action = action };
        CategoryRule[] existing = [Rule("ads", RuleAction.Block), Rule("VPN", RuleAction.Allow), Rule("Tor", RuleAction.Allow)];
        var machine = new OnboardingStateMachine();

        // Existing VPN and Tor rules are replaced by lowercase rules in their place, and other
        // categories are left untouched.
        Assert.Equal([Rule("ads", RuleAction.Block), Rule("vpn", RuleAction.Block), Rule("tor", RuleAction.Block)], machine.BuildVpnProxyCategoryRules(existing));
        machine.BlockVpnProxy = false;
        // Allowing without consent throws instead of building rules.
        Assert.Throws<InvalidOperationException>(() => machine.BuildVpnProxyCategoryRules(existing));
        machine.VpnProxyBypassAcknowledged = true;
        Assert.Equal([Rule("ads", RuleAction.Block), Rule("vpn", RuleAction.Allow), Rule("tor", RuleAction.Allow)], machine.BuildVpnProxyCategoryRules(existing));
    }
}
