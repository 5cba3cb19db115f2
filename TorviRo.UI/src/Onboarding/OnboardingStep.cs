using TorviRo.Common.PrivafenId;

namespace TorviRo.UI.Onboarding;

/// <summary>The setup wizard's steps; each journey's order lists some of them.</summary>
public enum OnboardingStep
{
    /// <summary>
    /// Each value's number is its index into the panel array in OnboardingWindow.Render. A step
    /// added or moved here needs its panel at the same position there.
    /// </summary>
    Welcome,
    DeviceUser,
    Accounts,
    OtherAdminAccounts,
    Browsers,
    PrivafenBrowser,
    BrowserExtension,
    Mode,
    Pin,
    PrivafenId,
    VpnProxy,
    /// <summary>
    /// CanGoNext is always false here, so Next never moves on from this step.
    /// </summary>
    Summary,
}

public sealed partial class OnboardingStateMachine
{
    /// <summary>Whether the current step holds what it requires to move on.</summary>
    public bool CanGoNext => CurrentStep switch
    {
        OnboardingStep.DeviceUser => PrivafenIdMode is not null,
        OnboardingStep.Accounts => !HasAnyMarkedAdminChild,
        OnboardingStep.Browsers => BlockIncompatibleBrowsers is not null && (!ModeSharesBrowsersStep || Mode is not null),
        OnboardingStep.BrowserExtension => UnprotectedBrowsers.Count == 0 || BrowserExtensionGapAcknowledged,
        OnboardingStep.Mode => Mode is not null,
        OnboardingStep.Pin => PinValidationError is null,
        OnboardingStep.PrivafenId => PrivafenIdPaired || PrivafenIdMode != PrivafenIdDeviceMode.Fleet,
        OnboardingStep.VpnProxy => VpnProxyChoiceValid,
        OnboardingStep.Summary => false,
        _ => true,
    };
}
