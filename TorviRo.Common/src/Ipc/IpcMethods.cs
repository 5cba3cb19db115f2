/*
 * Names the strings carried in IpcEnvelope.Kind. A client sends a request kind with the matching
 * record as the body and reads back a response, or an Error envelope. After Subscribe, the service
 * writes notification kinds on that same connection. The string values, not the constant names,
 * are what travel on the wire.
 */
namespace TorviRo.Common.Ipc;

/// <summary>
/// The wire's names: the pipe, one kind per request (named after its request record), and one per
/// pushed notification.
/// </summary>
public static class IpcMethods
{
    /// <summary>The Guard service's pipe.</summary>
    public const string PipeName = "TorviRo.Guard";

    /// <summary>Response kind carrying an <see cref="IpcErrorResponse"/>.</summary>
    public const string Error = "Error";

    /// <summary>Keeps the connection open; the service writes notifications on it.</summary>
    public const string Subscribe = "Subscribe";

    /// <summary>
    /// Request kinds. Each value is its request record's name without "Request", e.g. UnlockPin for
    /// UnlockPinRequest. GetAppInventory is answered with a list of AppInventoryEntryResponse.
    /// </summary>
    public const string GetConfig = "GetConfig";
    public const string ApplyConfigSections = "ApplyConfigSections";
    public const string UnlockPin = "UnlockPin";
    public const string LockSession = "LockSession";
    public const string GrantLimitExtension = "GrantLimitExtension";
    public const string AnswerPause = "AnswerPause";
    public const string GetUsage = "GetUsage";
    public const string GetDashboard = "GetDashboard";
    public const string ResolveAppName = "ResolveAppName";
    public const string BeginPrivafenIdPairing = "BeginPrivafenIdPairing";
    public const string PrivafenIdGetPairingStatus = "PrivafenIdGetPairingStatus";
    public const string PrivafenIdCancelPairing = "PrivafenIdCancelPairing";
    public const string PrivafenIdGetAuthState = "PrivafenIdGetAuthState";
    public const string GetSyncStatus = "GetSyncStatus";
    public const string SyncNow = "SyncNow";
    public const string SignOutPrivafenId = "SignOutPrivafenId";
    public const string ApprovePrivafenIdWrites = "ApprovePrivafenIdWrites";
    public const string PreviewFleetEnrollment = "PreviewFleetEnrollment";
    public const string JoinFleet = "JoinFleet";
    public const string GetRecoveryCodeStatus = "GetRecoveryCodeStatus";
    public const string GetRemovalGraceStatus = "GetRemovalGraceStatus";
    public const string GetAppInventory = "GetAppInventory";

    /// <summary>
    /// Notification kinds, each carrying the record of the same name plus "Notification", e.g.
    /// AppBlocked with AppBlockedNotification. A PauseRequested notification is answered with an
    /// AnswerPause request.
    /// </summary>
    public const string AppBlocked = "AppBlocked";
    public const string ShortFormFeedBlocked = "ShortFormFeedBlocked";
    public const string PauseRequested = "PauseRequested";
    public const string LimitWarning = "LimitWarning";
    public const string BrowserClosed = "BrowserClosed";
    public const string ConfigChanged = "ConfigChanged";

    /// <summary>
    /// Requests about Windows accounts and the browser extension.
    /// </summary>
    public const string ListUserAccounts = "ListUserAccounts";
    public const string CreateChildAccount = "CreateChildAccount";
    public const string DemoteAccountToStandard = "DemoteAccountToStandard";
    public const string ResetAccountPassword = "ResetAccountPassword";
    public const string GetBrowserExtensionStatus = "GetBrowserExtensionStatus";
}
