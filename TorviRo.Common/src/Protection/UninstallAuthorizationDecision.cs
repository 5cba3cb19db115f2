using System;
using TorviRo.Common.Security;

namespace TorviRo.Common.Protection
{
    /// <summary>
    /// Shared decision core: decides whether an uninstall request is allowed right now given
    /// (a) whether the config is readable and a pin.backup exists, (b) whether the parental
    /// PIN is configured, (c) whether uninstall protection is armed, (d) the status of the
    /// uninstall authorization token, and (e) whether the removal grace has stood down.
    ///
    /// <para>
    /// This is a pure function so it can be unit-tested without touching the filesystem, the
    /// registry, the credential store, or the system clock. The caller fully resolves each flag
    /// before calling in.
    /// </para>
    /// </summary>
    public static class UninstallAuthorizationDecision
    {
        /// <summary>
        /// An unreadable config without a pin.backup allows uninstall; with a pin.backup,
        /// protection is treated as armed. A valid token allows; otherwise a removal grace
        /// stand-down allows; otherwise the request is denied.
        /// </summary>
        public static UninstallAuthorizationResult Evaluate(
            bool configReadable,
            bool pinBackupPresent,
            bool pinConfigured,
            bool protectionArmed,
            UninstallTokenStatus? tokenStatus,
            DateTimeOffset? removalGraceStoodDownSinceUtc = null)
        {
            // Checked first, so an unreadable config never reaches the pinConfigured and
            // protectionArmed checks below. On this path pin.backup alone decides whether
            // protection counts as armed.
            if (!configReadable)
            {
                if (!pinBackupPresent)
                {
                    return Allow(
                        "Config file is unreadable and no pin.backup exists; the product was never onboarded, so there is nothing to gate uninstall with.");
                }

                // From here on, protection counts as armed. The token check and then the
                // stand-down check mirror the readable-config path, in the same order.
                if (tokenStatus == UninstallTokenStatus.Valid)
                {
                    return Allow("Config file is unreadable, but a pin.backup file exists (tamper-resistant evidence the product was onboarded) and a valid uninstall authorization token was presented.");
                }

                if (removalGraceStoodDownSinceUtc.HasValue)
                {
                    return AllowStoodDown(removalGraceStoodDownSinceUtc.Value);
                }

                // A null token status is reported as Missing in the reason text.
                return Deny($"Config file is unreadable, but a pin.backup file exists — tamper-resistant evidence the product was previously onboarded — so uninstall protection is being treated as armed. No valid authorization token was found (token status: {tokenStatus?.ToString() ?? "Missing"}). Authorize uninstall with the parental PIN first.");
            }

            // Order matters: a missing PIN allows even when protectionArmed is true, and an
            // unarmed state allows before the token status is looked at.
            if (!pinConfigured)
            {
                return Allow("No PIN is configured; the product was never onboarded, so there is nothing to gate uninstall with.");
            }

            if (!protectionArmed)
            {
                return Allow("Uninstall protection is not armed.");
            }

            // Any status other than Valid, including null, falls through to the stand-down check.
            if (tokenStatus == UninstallTokenStatus.Valid)
            {
                return Allow("A valid uninstall authorization token was presented.");
            }

            // Any stood-down timestamp allows. Its value is only echoed in the reason and is never
            // compared with the current time.
            if (removalGraceStoodDownSinceUtc.HasValue)
            {
                return AllowStoodDown(removalGraceStoodDownSinceUtc.Value);
            }

            return Deny($"Uninstall protection is armed and no valid authorization token was found (token status: {tokenStatus?.ToString() ?? "Missing"}). Authorize uninstall with the parental PIN first.");
        }

        private static UninstallAuthorizationResult AllowStoodDown(System.DateTimeOffset since)
            => Allow($"Privafen ID confirmed this PC was removed and the removal grace ended at {since:O}; protection is standing down, so uninstall needs no authorization.");

        private static UninstallAuthorizationResult Allow(string reason) =>
            new() { Outcome = UninstallAuthorizationOutcome.Allow, Reason = reason };

        private static UninstallAuthorizationResult Deny(string reason) =>
            new() { Outcome = UninstallAuthorizationOutcome.Deny, Reason = reason };
    }
}
