/*
 * Status of the sync account; zero is NotSignedIn, so a default value means signed out.
 */
namespace TorviRo.Common.Sync;

public enum SyncAccountStatus
{
    NotSignedIn = 0,
    SigningIn,
    Synced,
    Syncing,
    Offline,
    Error,
    SignedIn,
    Unbound,
    SupervisionRevoked,
}
