namespace TorviRo.Common.Ipc;

/// <summary>Empty request body; per the wire envelope, kinds are 1:1 with request types.</summary>
public sealed record GetSyncStatusRequest;

/// <summary>The last sync cycles' figures, as the service holds them.</summary>
public record GetSyncStatusResponse
{
    public required bool SignedIn { get; init; }

    /// <summary>A <c>PrivafenIdWriteCapability</c> name.</summary>
    public string? WriteCapability { get; init; }

    public DateTimeOffset? LastSyncUtc { get; init; }

    public bool LastCycleFailed { get; init; }

    public string? LastCycleOutcome { get; init; }

    public string? LastPushOutcome { get; init; }

    public int PendingOutboxCount { get; init; }

    public IReadOnlyList<string> Diagnostics { get; init; } = [];
}

/// <summary>Empty request body; per the wire envelope, kinds are 1:1 with request types.</summary>
public sealed record SyncNowRequest;

/// <summary>The figures after the sync cycle just run, with its status ("Ok" or an error code).</summary>
public sealed record SyncNowResponse : GetSyncStatusResponse
{
    public required string Status { get; init; }
}

/// <summary>Empty request body; per the wire envelope, kinds are 1:1 with request types.</summary>
public sealed record SignOutPrivafenIdRequest;

public sealed record SignOutPrivafenIdResponse
{
    public required string Status { get; init; }
}

/// <summary>Opens writes from this PC to Privafen ID with the child's lock PIN. ToString masks the PIN.</summary>
public sealed record ApprovePrivafenIdWritesRequest
{
    public required string LockPin { get; init; }

    public override string ToString() => "ApprovePrivafenIdWritesRequest { LockPin = *** }";
}

public sealed record ApprovePrivafenIdWritesResponse
{
    public required string Status { get; init; }

    public DateTimeOffset? WritesUntilUtc { get; init; }

    /// <summary>Set with "LockedOut": when another PIN may be tried.</summary>
    public DateTimeOffset? RetryAtUtc { get; init; }

    public string? Error { get; init; }
}

/// <summary>Looks up the organisation a fleet enrollment code belongs to, joining nothing.</summary>
public sealed record PreviewFleetEnrollmentRequest
{
    public required string Code { get; init; }
}

public sealed record PreviewFleetEnrollmentResponse
{
    public required string Status { get; init; }

    public string? OrgName { get; init; }

    /// <summary>Set when the code was made for one person of the organisation.</summary>
    public string? PersonId { get; init; }

    public string? PersonName { get; init; }

    public DateTimeOffset? ExpiresUtc { get; init; }
}

public sealed record JoinFleetRequest
{
    public required string Code { get; init; }

    public string? PersonId { get; init; }

    public string? PersonName { get; init; }
}

public sealed record JoinFleetResponse
{
    public required string Status { get; init; }
}
