/*
 * Enums for token scope and for supervision, write and telemetry status; each one's zero member is
 * its default.
 */
namespace TorviRo.Common.PrivafenId;

public enum PrivafenIdTokenScope
{
    Child = 0,
    Parent,
    Person,
}

public enum PrivafenIdSupervisionStatus
{
    Unknown = 0,
    Active,
    Revoked,
}

public enum PrivafenIdWriteCapability
{
    Unknown = 0,
    Permitted,
    Refused,
}

public enum PrivafenIdTelemetryCapability
{
    Unknown = 0,
    Permitted,
    Refused,
}
