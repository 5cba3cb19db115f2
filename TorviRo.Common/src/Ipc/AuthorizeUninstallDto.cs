/*
 * An empty uninstall-authorization request and its response; only Status must be set, the rest
 * optional.
 */
namespace TorviRo.Common.Ipc;

public sealed record AuthorizeUninstallRequest;

public sealed record AuthorizeUninstallResponse
{
    public required string Status { get; init; }
    public string? Token { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string? Error { get; init; }
}
