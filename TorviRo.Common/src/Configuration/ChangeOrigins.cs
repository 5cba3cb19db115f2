namespace TorviRo.Common.Configuration;

/// <summary>
/// Conventional origin strings recorded in a config version's audit stamp. Plain string constants
/// rather than an enum so a new origin (e.g. a future UI flow) doesn't force a shared enum edit.
/// </summary>
public static class ChangeOrigins
{
    /// <summary>Admin changed settings from the GUI.</summary>
    public const string LocalUi = "local-ui";

    /// <summary>A cloud command (lock/unlock) applied to local state.</summary>
    public const string Cloud = "cloud";

    /// <summary>A system process rewrote a subset of settings wholesale (e.g. the tray-companion
    /// sync).</summary>
    public const string System = "system";

    /// <summary>Recorded when the local PIN hash is replaced by the cloud PIN-reset flow.
    /// A distinct origin, not reused <see cref="Cloud"/>, because the value written (a fresh
    /// credential, not a lock toggle) and the audit reason (a credential rotation) differ.</summary>
    public const string CloudPinReset = "cloud-pin-reset";
}
