namespace TorviRo.Common.Audit;

/// <summary>One audit-log event: its type and an optional detail.</summary>
public sealed record AuditEntry
{
    public required string EventType { get; init; }

    public string? Detail { get; init; }
}
