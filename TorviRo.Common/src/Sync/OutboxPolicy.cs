/*
 * Holds the outbox attempt constant, ParkAfterAttempts, set to 5.
 */
using System.Text.Json;
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.Sync;

public static class OutboxPolicy
{
    public const int ParkAfterAttempts = 5;
}
