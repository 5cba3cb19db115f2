namespace TorviRo.Common.Ipc;

/// <summary>Asks the service for the exe name of an app the parent typed by name.</summary>
public sealed record ResolveAppNameRequest
{
    public required string Query { get; init; }
}

/// <summary>The exe name found for the query, or null when none was.</summary>
public sealed record ResolveAppNameResponse(string? ExeName);

/// <summary>Asks the service for its app inventory; the answer is a list of <see cref="AppInventoryEntryResponse"/>.</summary>
public sealed record GetAppInventoryRequest;

/// <summary>One app of the service's inventory, as the app-rule dialog lists it.</summary>
public sealed record AppInventoryEntryResponse
{
    public required string DisplayName { get; init; }

    public string? ExeName { get; init; }
}
