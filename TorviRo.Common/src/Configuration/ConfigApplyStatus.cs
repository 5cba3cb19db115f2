namespace TorviRo.Common.Configuration;

/// <summary>Outcome of a config update attempt.</summary>
public enum ConfigApplyStatus
{
    /// <summary>Applied; a new version was written.</summary>
    Ok,
    /// <summary>Service is locked; the update was rejected.</summary>
    ErrLocked,
    /// <summary>A newer version exists than the caller believed; re-read and re-decide.</summary>
    ErrConflict,
    /// <summary>The update failed validation.</summary>
    ErrInvalid
}
