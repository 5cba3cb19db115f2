namespace TorviRo.Common.Posture;

/// <summary>Three-state security posture.</summary>
public enum PostureState { Unknown, Off, On }

/// <summary>
/// Turns the firewall and antivirus real-time protection on; false reports
/// failure with an error.
/// </summary>
public interface IPostureFixer
{
    /// <summary>
    /// Returns true on success; on false, error carries the failure text.
    /// </summary>
    bool FixFirewall(out string error);
    /// <summary>
    /// Same contract as FixFirewall, for antivirus real-time protection.
    /// </summary>
    bool FixAntivirusRealtime(out string error);
}
