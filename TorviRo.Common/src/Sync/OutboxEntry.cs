namespace TorviRo.Common.Sync;

/// <summary>One config section waiting to be sent to Privafen ID, with its failures so far.</summary>
public sealed record OutboxEntry
{
    public required string Section { get; init; }

    public required DateTimeOffset EnqueuedUtc { get; init; }

    public int Attempts { get; init; }

    public string? LastError { get; init; }

    public DateTimeOffset? LastAttemptUtc { get; init; }
}

/// <summary>The fleet policy last received: its restrictions revision and the organisation's sections.</summary>
public sealed record FleetPolicyState
{
    public int? RestrictionsRev { get; init; }

    public string? OrganizationName { get; init; }

    public Dictionary<string, System.Text.Json.JsonElement> Sections { get; init; } = [];

    public DateTimeOffset? ReceivedUtc { get; init; }
}
