/*
 * Loads and saves the whole fleet policy state in one piece.
 */
using System.Text.Json.Serialization;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.Sync;

public interface IFleetPolicyStore
{
    FleetPolicyState Load();

    void Save(FleetPolicyState state);
}
