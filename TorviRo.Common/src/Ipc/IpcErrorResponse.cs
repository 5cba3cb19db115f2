namespace TorviRo.Common.Ipc;

/// <summary>
/// Response indicating that the requested operation failed.
/// </summary>
public sealed record IpcErrorResponse
{
    /// <summary>Gets the error code indicating the type of failure.</summary>
    public required string Error { get; init; }

    /// <summary>Gets an optional human-readable error message with details about the failure.</summary>
    public string? Message { get; init; }
}
