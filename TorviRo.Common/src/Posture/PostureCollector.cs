/*
 * Builds a DevicePosture from the probe: Refresh is tried first, then each property is read
 * through Safe, so one failed read gives a fallback value and an error entry instead of failing
 * the whole collection. A failed Refresh is swallowed, and each later read then succeeds or fails
 * on its own.
 */
namespace TorviRo.Common.Posture;

public sealed class PostureCollector
{
    private readonly IPostureProbe _probe;

    public PostureCollector(IPostureProbe probe)
    {
        _probe = probe;
    }

    public DevicePosture Collect()
    {
        var errors = new List<string>();

        try
        {
            _probe.Refresh(); // one shared snapshot per cycle
        }
        catch
        {
            // Let Safe return unknown state for anything the probe could not gather.
        }

        // Errors is the same list that Safe fills while this initializer runs, so it ends with one
        // entry per failed read, for example "tpm: InvalidOperationException", or is empty when
        // every read succeeded.
        return new DevicePosture
        {
            OsVersion = Safe("osVersion", _probe.OsVersion, null, errors),
            OsBuild = Safe("osBuild", _probe.OsBuild, null, errors),
            OsEdition = Safe("osEdition", _probe.OsEdition, null, errors),
            DiskEncryption = Safe("diskEncryption", _probe.DiskEncryption, PostureState.Unknown, errors),
            Tpm = Safe("tpm", _probe.Tpm, PostureState.Unknown, errors),
            SecureBoot = Safe("secureBoot", _probe.SecureBoot, PostureState.Unknown, errors),
            Firewall = Safe("firewall", _probe.Firewall, PostureState.Unknown, errors),
            AntivirusEnabled = Safe("antivirusEnabled", _probe.AntivirusEnabled, PostureState.Unknown, errors),
            AntivirusSignaturesCurrent = Safe("antivirusSignatures", _probe.AntivirusSignaturesCurrent, PostureState.Unknown, errors),
            ScreenLock = Safe("screenLock", _probe.ScreenLock, PostureState.Unknown, errors),
            AutomaticUpdates = Safe("automaticUpdates", _probe.AutomaticUpdates, PostureState.Unknown, errors),
            LastUpdateInstalledUtc = Safe("lastUpdate", _probe.LastUpdateInstalledUtc, default(DateTimeOffset?), errors),
            Errors = errors
        };
    }

    /// <summary>
    /// Calls read once and returns its value; on any exception it returns the caller's fallback,
    /// null or PostureState.Unknown here, so the caller never sees the throw.
    /// </summary>
    private static T Safe<T>(string name, Func<T> read, T fallback, List<string> errors)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            // Record only the exception type — never the message, which can carry
            // machine paths and other details outside our payload.
            errors.Add(name + ": " + ex.GetType().Name);
            return fallback;
        }
    }
}
