/*
 * Defines immutable request and response records exchanged over IPC for admin operations: reading
 * an audit log, listing accounts, creating child accounts, demoting an account to standard,
 * resetting passwords and reporting a browser's domain. Each record only carries data, and
 * required members must be set when the record is initialized.
 */
using TorviRo.Common.Accounts;

namespace TorviRo.Common.Ipc;

public sealed record GetAuditLogResponse
{
    public required IReadOnlyList<AuditEntryResponse> Entries { get; init; }
}

/// <summary>
/// Has no members, so the type alone identifies the request.
/// </summary>
public sealed record ListUserAccountsRequest;

public sealed record ListUserAccountsResponse
{
    public required IReadOnlyList<UserAccountInfo> Accounts { get; init; }
}

public sealed record CreateChildAccountRequest
{
    public required string Username { get; init; }

    /// <summary>
    /// Nullable, so a request may leave the password out.
    /// </summary>
    public string? Password { get; init; }
}

public sealed record CreateChildAccountResponse
{
    public required string Status { get; init; }

    /// <summary>
    /// Optional, as is Account below; the Status string does not fix which of them is filled in.
    /// </summary>
    public string? Error { get; init; }

    public UserAccountInfo? Account { get; init; }
}

public sealed record DemoteAccountToStandardRequest
{
    public required string Username { get; init; }
}

public sealed record DemoteAccountToStandardResponse
{
    public required string Status { get; init; }

    public string? Error { get; init; }
}

public sealed record ResetAccountPasswordRequest
{
    public required string Username { get; init; }

    public required string NewPassword { get; init; }
}

public sealed record ResetAccountPasswordResponse
{
    public required string Status { get; init; }

    public string? Error { get; init; }
}

public sealed record ReportBrowserDomainRequest
{
    public required int ProcessId { get; init; }

    /// <summary>
    /// Held as a 64-bit long.
    /// </summary>
    public required long WindowHandle { get; init; }

    public required string Domain { get; init; }
}
