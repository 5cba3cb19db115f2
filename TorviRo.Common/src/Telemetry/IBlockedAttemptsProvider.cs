namespace TorviRo.Common.Telemetry;

/// <summary>
/// The dashboard's contract for "how many sites has Guard blocked today".
/// </summary>
public interface IBlockedAttemptsProvider
{
    /// <summary>
    /// Returns a count for the current day only.
    /// </summary>
    int GetTodayCount();
}
