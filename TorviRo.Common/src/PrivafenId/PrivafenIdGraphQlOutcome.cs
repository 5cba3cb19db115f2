/*
 * Result kinds of a GraphQL call; Success is zero, so a default value means success.
 */
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.PrivafenId;

public enum PrivafenIdGraphQlOutcome
{
    Success,
    Unauthorized,
    Forbidden,
    DeviceNotFound,
    SupervisionRevoked,
    Unreachable,
    ServerError,
    Conflict,
}
