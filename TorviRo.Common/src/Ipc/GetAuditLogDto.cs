/*
 * Audit-log query with optional count and time bounds, and the entry record each result takes.
 */
namespace TorviRo.Common.Ipc;

public sealed record GetAuditLogRequest
{
    public int? Limit { get; init; }
    public DateTimeOffset? SinceUtc { get; init; }
    public DateTimeOffset? UntilUtc { get; init; }
}

public sealed record AuditEntryResponse
{
    public required DateTimeOffset TimestampUtc { get; init; }
    public required string EventType { get; init; }
    /// <summary>
    /// Detail is an entry's only optional field.
    /// </summary>
    public string? Detail { get; init; }
    public required string Severity { get; init; }
}
