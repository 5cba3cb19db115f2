using System.Text.Json.Serialization;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.PrivafenId.Mapping;
using TorviRo.Common.Models;

namespace TorviRo.Common.Sync;

public interface IFleetPolicyStore
{
    FleetPolicyState Load();

    void Save(FleetPolicyState state);
}
