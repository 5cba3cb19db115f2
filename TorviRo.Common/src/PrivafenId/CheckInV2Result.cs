namespace TorviRo.Common.PrivafenId;

/// <summary>
/// Outcome of a v2 fleet check-in. A successful exchange carries the server's posture status,
/// restrictions revision, poll interval, delivered commands, the commands gate and the device id.
/// </summary>
public sealed record CheckInV2Result(
    CheckInV2Outcome Outcome,
    string? PostureStatus = null,
    int? RestrictionsRev = null,
    int? PollSeconds = null,
    IReadOnlyList<Commands.IncomingCommand>? Commands = null,
    bool CommandsDisabled = false,
    string? DeviceId = null);
