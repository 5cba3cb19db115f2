namespace TorviRo.UI.Services;

/// <summary>
/// One sanitized wording source for Privafen ID pairing failures.
///
/// Server status codes, Privafen ID account claims, codes — none belong in a
/// user-visible message.
/// </summary>
public static class PrivafenIdPairingMessages
{
    /// <summary>
    /// A failed begin: an ended PIN session, Privafen ID not accepting new
    /// computers ("Unavailable"), Privafen ID unreachable, or anything else.
    /// <paramref name="requiredForSetup"/> selects the wording: a parent
    /// outside setup gets a retry path; a parent still setting up can't
    /// finish without a live connection to Privafen ID.
    /// </summary>
    public static string ForBeginFailure(string status, bool requiredForSetup)
    {
        // Matching is ordinal and case-sensitive. Any other status, including null, gets the
        // generic wording, so raw status text never reaches the parent.
        return status switch
        {
            "ERR_LOCKED" => "Your PIN session ended. Try again and enter your PIN when asked.",
            "Unavailable" => requiredForSetup
                ? "Privafen ID isn't accepting new computers right now, so setup can't "
                  + "finish yet. Please try again later."
                : "Privafen ID isn't accepting new computers right now. "
                  + "PrivafenGuard keeps protecting this computer in the meantime — "
                  + "try again later.",
            "ERR_KAHFID_UNREACHABLE" => Unreachable(requiredForSetup),
            _ => requiredForSetup
                ? "Privafen ID isn't available right now, so setup can't finish yet. "
                  + "Please try again later."
                : "Privafen ID isn't available right now. You can try again later.",
        };
    }

    /// <summary>
    /// Only the unreachable wording depends on requiredForSetup. Every other message embeds
    /// retryLabel verbatim after "Press", so it should be the retry button's visible caption.
    /// </summary>
    public static string ForStatusError(string error, bool requiredForSetup, string retryLabel)
    {
        return error switch
        {
            "ERR_PAIRING_MODE_MISMATCH" =>
                $"That code was claimed as the other device type. Press {retryLabel} to get a new one and pick the matching option on Privafen ID.",
            "ERR_PAIRING_WRONG_DEVICE" =>
                $"Something went wrong linking this specific computer. Press {retryLabel} to get a new code.",
            "ERR_PAIRING_CONSUMED" =>
                $"That code was already used by another device. Press {retryLabel} to get a new one.",
            "ERR_PAIRING_CODE_EXPIRED" =>
                $"That code expired. Press {retryLabel} to get a new one.",
            "ERR_KAHFID_UNREACHABLE" => Unreachable(requiredForSetup),
            "ERR_PAIRING_RATE_LIMITED" =>
                $"Too many attempts. Wait a minute, then press {retryLabel} to try again.",
            _ => $"Something went wrong. Press {retryLabel} to get a new code.",
        };
    }

    /// <summary>
    /// Wording for organization enrollment failures. Sanitized the same
    /// way: no code, person ID, member ID, organization ID or slug.
    /// </summary>
    public static string ForFleetFailure(string status, bool requiredForSetup = false)
    {
        // Sanitized the same way as the pairing messages, but the fleet wording points to the
        // organization for a new code. requiredForSetup only changes the "Unavailable" message and
        // defaults to false.
        return status switch
        {
            "ERR_PAIRING_CODE_INVALID" =>
                "That code wasn't recognized, or it has expired. Check it, or ask for a new one.",
            "ERR_PAIRING_CODE_EXPIRED" =>
                "That code has expired. Ask your organization for a new one.",
            "ERR_PAIRING_PIN_EXHAUSTED" =>
                "That code has already been used. Ask your organization for a new one.",
            "ERR_PAIRING_RATE_LIMITED" =>
                "Too many attempts. Wait a minute, then try again.",
            "ERR_FLEET_CODE_LOCKED" =>
                "This code has been locked after too many wrong tries. Wait 15 minutes, then try again.",
            "ERR_FLEET_SEAT_LIMIT" =>
                "Your organization has no free seats. Ask them to free one; this code will still work afterwards.",
            "ERR_FLEET_ORG_SUSPENDED" =>
                "This organization is suspended in Privafen ID, so it can't add computers right now.",
            "ERR_FLEET_PERSON_NOT_IN_ORG" =>
                "The person this code was made for is no longer in the organization. Ask for a new code.",
            "ERR_PAIRING_INVALID_REQUEST" or "ERR_INVALID" =>
                "That doesn't look like an enrollment code. It is six digits.",
            "ERR_KAHFID_UNREACHABLE" =>
                "Couldn't reach Privafen ID. Check the internet connection, then try again.",
            "ERR_PAIRING_UNREADABLE_SUCCESS" =>
                "Privafen ID accepted the code but its answer couldn't be read. " +
                "Ask your organization for a new code and try again.",
            "Unavailable" => requiredForSetup
                ? "Joining an organization isn't available from Privafen ID right now, so setup " +
                  "can't finish yet. Please try again later."
                : "Joining an organization isn't available from Privafen ID yet. " +
                  "This computer keeps working as it is.",
            "ERR_LOCKED" =>
                "Your PIN session ended. Try again and enter your PIN when asked.",
            _ => "Privafen ID couldn't do that right now. Try again in a moment.",
        };
    }

    /// <summary>
    /// Shared by begin and status failures so an unreachable Privafen ID reads the same in both.
    /// </summary>
    private static string Unreachable(bool requiredForSetup)
    {
        return requiredForSetup
            ? "Could not reach Privafen ID. Check your internet connection — setup can't "
              + "finish until this computer is connected."
            : "Could not reach Privafen ID. Check your internet connection — PrivafenGuard still works without it.";
    }
}
