namespace TorviRo.Common.Accounts;

/// <summary>A Windows account on this device; also the IPC form of one.</summary>
public sealed record UserAccountInfo
{
    public required string Username { get; init; }

    public string? FullName { get; init; }

    public required bool IsAdministrator { get; init; }

    public required bool IsEnabled { get; init; }

    public required bool IsCurrentUser { get; init; }

    public required bool IsBuiltIn { get; init; }
}
