using System.Diagnostics.CodeAnalysis;

namespace TorviRo.Common.WebsiteBlocking;

/// <summary>
/// Being a record, parts with equal Host, Path and Query compare equal.
/// </summary>
public sealed record BlockedSitePart
{
    /// <summary>
    /// Required, so any initializer omitting Host fails to compile.
    /// </summary>
    public required string Host { get; init; }
    public string? Path { get; init; }
    public string? Query { get; init; }
}
