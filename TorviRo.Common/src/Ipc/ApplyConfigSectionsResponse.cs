using TorviRo.Common.Configuration;

namespace TorviRo.Common.Ipc;

/// <summary>
/// Response indicating the result of a config apply operation.
/// </summary>
public sealed record ApplyConfigSectionsResponse
{
    /// <summary>Gets the status of the operation: "Ok", "ERR_LOCKED", "ERR_CONFLICT" or "ERR_INVALID".</summary>
    public required string Status { get; init; }

    /// <summary>Gets the new configuration revision number.</summary>
    public long Revision { get; init; }

    /// <summary>Gets a human-readable error summary if the operation failed, or <see langword="null"/> on success.</summary>
    public string? Error { get; init; }

    /// <summary>Gets the current full serialized config snapshot, available only on success or conflict.</summary>
    public GuardConfig? CurrentSnapshot { get; init; }
}
