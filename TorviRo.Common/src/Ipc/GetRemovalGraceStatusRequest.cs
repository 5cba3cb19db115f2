namespace TorviRo.Common.Ipc;

/// <summary>
/// Asks the service whether a removal grace window is currently
/// running, and how the tray should present that state.
/// The request carries no fields.
/// </summary>
public sealed record GetRemovalGraceStatusRequest
{
    /// <summary>
    /// Record equality has no members to compare here, so any two instances are equal.
    /// </summary>
    public GetRemovalGraceStatusRequest() { }
}
