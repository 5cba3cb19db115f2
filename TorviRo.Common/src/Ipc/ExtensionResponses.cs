namespace TorviRo.Common.Ipc;

/// <summary>
/// Request to <see cref="IpcMethods.GrantLimitExtension"/>.
/// </summary>
/// <param name="Target">Domain, app id or category id being extended.</param>
/// <param name="IsCategory"><c>true</c> to extend the whole category <paramref name="Target"/>.</param>
/// <param name="ExtraMinutes">Additional minutes to grant, or <c>null</c> if none are given.</param>
/// <param name="UnlimitedToday">When <c>true</c>, the target is unlimited for the current day.</param>
public sealed record GrantLimitExtensionRequest
{
    /// <summary>Gets the website domain, external application id or category id to extend.</summary>
    public required string Target { get; init; }

    /// <summary>Gets whether <see cref="Target"/> identifies a category id.</summary>
    public required bool IsCategory { get; init; }

    /// <summary>Gets the number of additional minutes to grant.</summary>
    public int? ExtraMinutes { get; init; }

    /// <summary>Gets whether the current day should be treated as unlimited.</summary>
    public bool UnlimitedToday { get; init; }
}

/// <summary>
/// Response to <see cref="IpcMethods.GrantLimitExtension"/>.
/// </summary>
/// <param name="Status">Service outcome, for example <c>"Ok"</c>.</param>
/// <param name="Error">Detail when <paramref name="Status"/> is not <c>"Ok"</c>.</param>
public sealed record GrantLimitExtensionResponse
{
    /// <summary>Gets the service status.</summary>
    public required string Status { get; init; }

    /// <summary>Gets a service-provided error code when the request cannot be granted.</summary>
    public string? Error { get; init; }
}
