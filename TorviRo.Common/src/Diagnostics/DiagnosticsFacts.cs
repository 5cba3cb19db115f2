/*
 * Mutable bag that probes fill through their Facts callbacks during collection and that the
 * summary builder then reads. Nullable values stay unknown, rather than false or zero, when no
 * probe reported them. The lists start empty and can only be appended to, because their properties
 * have no setter.
 */
namespace TorviRo.Common.Diagnostics;

/// <summary>
/// Facts the package collectors found as they ran. The summary is read from these rather
/// than re-derived from version-dependent detail sections.
/// </summary>
public sealed class DiagnosticsFacts
{
    public string AppVersion { get; set; }
    public bool? AppSupported { get; set; }
    public string OsVersion { get; set; }
    public bool? OsSupported { get; set; }
    public long? UptimeSeconds { get; set; }
    public long? ClockSkewSeconds { get; set; }
    public long? DiskFreeBytes { get; set; }
    public long? DiskTotalBytes { get; set; }
    public string ServiceState { get; set; }
    public int? CrashesLast7d { get; set; }
    /// <summary>
    /// Unlike the other check-in facts this is a plain bool, so it reads false until a probe sets
    /// it.
    /// </summary>
    public bool CheckInKnown { get; set; }
    public DateTimeOffset? CheckInLastOkUtc { get; set; }
    public string CheckInLastErrorCode { get; set; }
    public int? CheckInMissed { get; set; }
    public string EnrolmentState { get; set; }
    public int? PolicyAppliedRev { get; set; }
    public int? PolicyExpectedRev { get; set; }
    public bool? ProtectionEnabled { get; set; }
    public List<string> EnforceFailures { get; } = [];
    public string Firewall { get; set; }
    public string Antivirus { get; set; }
    public string FilterState { get; set; }
    public string TamperState { get; set; }
    public DateTimeOffset? PostureLastOkUtc { get; set; }
    public List<ExtensionFact> Extensions { get; } = [];
    public List<PermissionFact> Permissions { get; } = [];
    public List<NetworkFact> Network { get; } = [];
}

public sealed record ExtensionFact(string Browser, string State);
public sealed record PermissionFact(string Name, bool Granted);
/// <summary>
/// Latency and error code are optional and default to null, so a probe can report reachability
/// alone.
/// </summary>
public sealed record NetworkFact(string Endpoint, bool Ok, int? LatencyMs = null, string ErrorCode = null);
