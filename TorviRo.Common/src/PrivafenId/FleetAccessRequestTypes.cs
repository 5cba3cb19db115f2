using System.Text.Json.Serialization;

namespace TorviRo.Common.PrivafenId;

public sealed record FleetAccessRequest
{
    public required string Id { get; init; }
    public required string Host { get; init; }
    /// <summary>
    /// An omitted list is empty rather than null, so callers can enumerate it directly.
    /// </summary>
    public IReadOnlyList<string> RelatedHosts { get; init; } = [];

    /// <summary>
    /// An omitted value stays an empty string rather than null. Null appears only when it is set
    /// explicitly, so checks should treat both as absent.
    /// </summary>
    public string? BlockReason { get; init; } = "";
    public string? Reason { get; init; } = "";
    public required string State { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? DecidedAt { get; init; }
}

// The child's ask: the host, the app's related hosts, why it was blocked and an
// optional free-text "why" note.
public sealed record FleetAccessRequestInput
{
    public required string Host { get; init; }
    public IReadOnlyList<string> RelatedHosts { get; init; } = [];
    public required string BlockReason { get; init; }
    public string? Reason { get; init; } = "";
}

// Outcome and Request/Error are a coupled pair, held by the invariant rather than the type.
public sealed record FleetAccessRequestResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    public FleetAccessRequest? Request { get; init; }
    public FleetAccessRequestError Error { get; init; }
    public string? ServerMessage { get; init; }
}

public sealed record FleetAccessRequestsResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    /// <summary>
    /// Empty when nothing is set, so callers can enumerate it whatever the outcome.
    /// </summary>
    public IReadOnlyList<FleetAccessRequest> Requests { get; init; } = [];
    public string? ServerMessage { get; init; }
}
