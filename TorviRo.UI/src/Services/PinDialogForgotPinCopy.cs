using System;
using TorviRo.Common.PrivafenId;

namespace TorviRo.UI.Services;

/// <summary>
/// Wording for the PIN dialog's "Forgot PIN?" affordance, split by mode: a Family parent resets the
/// PIN from their own account, a Fleet organisation's admin resets it in the console.
/// </summary>
public static class PinDialogForgotPinCopy
{
    /// <summary>The Family parent's link text; the dialog builds the actual link from it.</summary>
    public const string FamilyLinkText = "Forgot PIN?";

    /// <summary>The hint shown beside <see cref="FamilyLinkText"/>.</summary>
    public const string FamilyHintText = "Reset it from your Privafen ID account";

    /// <summary>The Fleet organisation's copy.</summary>
    public const string FleetText = "Forgot PIN? Ask your organisation's admin to reset it in the PrivafenGuard console.";

    /// <summary>True for a Fleet PC, as decided by <see cref="PinRecoveryCopy.IsFleet"/> from the last
    /// known mode.</summary>
    public static bool IsFleetPc(string? lastMode) => PinRecoveryCopy.IsFleet(lastMode);

    /// <summary>True only when currently signed in <em>and</em> the mode parses as
    /// <see cref="PrivafenIdDeviceMode.Fleet"/>.</summary>
    public static bool IsFleet(bool signedIn, string? mode) =>
        signedIn && Enum.TryParse(mode, ignoreCase: true, out PrivafenIdDeviceMode parsedMode)
        && parsedMode == PrivafenIdDeviceMode.Fleet;
}
