namespace TorviRo.Common.Ipc;

/// <summary>Response to <see cref="ReportBrowserDomainRequest"/>.</summary>
public sealed record ReportBrowserDomainResponse
{
    /// <summary>
    /// Required, so no response can be built without a status string.
    /// </summary>
    public required string Status { get; init; }
}
