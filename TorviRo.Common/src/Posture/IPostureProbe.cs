namespace TorviRo.Common.Posture;

/// <summary>
/// Produces a device's security posture. OS version getters and state probes, plus a per-report
/// Refresh() that lets a caching probe drop its cached answers so the next batch of calls
/// re-executes.
/// </summary>
public interface IPostureProbe
{
    string OsVersion();
    string OsBuild();
    string OsEdition();

    PostureState DiskEncryption();
    PostureState Tpm();
    PostureState SecureBoot();
    PostureState Firewall();
    PostureState AntivirusEnabled();
    PostureState AntivirusSignaturesCurrent();
    PostureState ScreenLock();
    PostureState AutomaticUpdates();
    /// <summary>
    /// Null means no install time was obtained, not a time of zero.
    /// </summary>
    DateTimeOffset? LastUpdateInstalledUtc();

    /// <summary>Called at the start of a report to drop any cached probe results.
    /// Default is a no-op so a simple probe doesn't need to override it.</summary>
    void Refresh() { }
}
