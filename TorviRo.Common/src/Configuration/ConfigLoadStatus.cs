namespace TorviRo.Common.Configuration;

/// <summary>
/// Outcome of loading the current config version on startup (<c>GuardConfig.Load</c>).
/// The service uses this to decide its posture: <see cref="Missing"/> means "first boot, seed
/// fresh from the compiled-in safe default", while <see cref="TamperDetected"/> /
/// <see cref="Corrupt"/> mean "something is wrong, hold safest-known state and report upward" -
/// never seed fresh, which would silently wipe an existing (possibly tampered) config
/// (MasterDesign.md §6).
/// </summary>
public enum ConfigLoadStatus
{
    /// <summary>A current, signature-verified record was loaded and may be served.</summary>
    Ok,

    /// <summary>No config record exists yet (a genuine first boot). The caller seeds a fresh
    /// default; this is the only state in which seeding is safe.</summary>
    Missing,

    /// <summary>A current record existed but its HMAC failed verification (or no machine key is
    /// available, so no verification could be attempted). Not served; surfaced for reporting.</summary>
    TamperDetected,

    /// <summary>A current record existed but its JSON payload failed to parse, or the DB read
    /// itself failed. Not served; surfaced for reporting.</summary>
    Corrupt
}
