using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.PrivafenId;

/// <summary>A PIN reset a parent asked for from Privafen ID. <see cref="ToString"/> does not print the PIN.</summary>
public sealed record PendingPinReset(int Rev, string Pin)
{
    public override string ToString() => $"PendingPinReset {{ Rev = {Rev}, Pin = *** }}";
}

/// <summary>The stored Privafen ID session of this device.</summary>
public sealed record PrivafenIdTokens
{
    public string? AccessToken { get; init; }

    public PrivafenIdDeviceMode? Mode { get; init; }

    /// <summary>Set for a fleet device: the device record it was claimed as.</summary>
    public FleetSessionInfo? Fleet { get; init; }
}

public sealed record FleetSessionInfo(string DeviceRecordId);

/// <summary>The device record Privafen ID holds for this PC.</summary>
public sealed record PrivafenDevice(string Id, string? Name, IReadOnlyList<PrivafenRestrictionRow> Restrictions);

public sealed record FetchDeviceResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    public PrivafenDevice? Device { get; init; }
    public string? ServerMessage { get; init; }
}

public sealed record MutateRestrictionResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    /// <summary>The row's revision after the write.</summary>
    public int? Rev { get; init; }
    public string? ServerMessage { get; init; }
}

public sealed record TelemetryMutationResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    public string? ServerMessage { get; init; }
}

/// <summary>What a fleet device tells the organisation about itself when it checks in.</summary>
public sealed record FleetClientInfo(string DeviceName, string AppVersion, string OsVersion);

public sealed record FleetCheckInResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    public string? DeviceRecordId { get; init; }
    public int? RestrictionsRev { get; init; }
    public string? ServerMessage { get; init; }
}

public sealed record FleetRestrictionsResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    public IReadOnlyList<PrivafenRestrictionRow> Restrictions { get; init; } = [];
    public string? ServerMessage { get; init; }
}

public sealed record FleetOrgIdentityResult
{
    public required PrivafenIdGraphQlOutcome Outcome { get; init; }
    public string? OrgId { get; init; }
    public string? OrgName { get; init; }
    public string? ServerMessage { get; init; }
}
