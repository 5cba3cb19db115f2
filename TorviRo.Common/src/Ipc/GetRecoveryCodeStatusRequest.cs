namespace TorviRo.Common.Ipc;

/// <summary>
/// Asks the service for the current recovery code status.
/// The request carries no fields.
/// </summary>
public sealed record GetRecoveryCodeStatusRequest
{
    /// <summary>
    /// This record has no fields, so every instance compares equal to every other.
    /// </summary>
    public GetRecoveryCodeStatusRequest() { }
}
