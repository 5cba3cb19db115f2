namespace TorviRo.Common.Posture;

/// <summary>
/// A snapshot of the device's security posture as sent in a report. SchemaVersion defaults to 2
/// and Errors to an empty list.
/// </summary>
public sealed record DevicePosture
{
    /// <summary>
    /// Readers of a report can use this number to tell which set of fields it carries, so it stays
    /// fixed unless the record's shape changes.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// These three strings have no initializer, so they stay null until a probe result is assigned.
    /// </summary>
    public string OsVersion { get; init; }
    public string OsBuild { get; init; }
    public string OsEdition { get; init; }

    public PostureState DiskEncryption { get; init; }
    public PostureState Tpm { get; init; }
    public PostureState SecureBoot { get; init; }
    public PostureState Firewall { get; init; }
    public PostureState AntivirusEnabled { get; init; }
    public PostureState AntivirusSignaturesCurrent { get; init; }
    public PostureState ScreenLock { get; init; }
    public PostureState AutomaticUpdates { get; init; }
    public DateTimeOffset? LastUpdateInstalledUtc { get; init; }

    /// <summary>
    /// An empty array rather than null lets consumers enumerate Errors without a null check when
    /// nothing failed.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
