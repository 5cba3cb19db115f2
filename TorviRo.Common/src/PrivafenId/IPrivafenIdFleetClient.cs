/*
 * Contract for a fleet device's calls to the server; every call carries an access token and the
 * unique device id. It covers check-in, fetching restrictions and the managing org, and creating
 * or listing access requests. The restriction and access-request calls also take the server's
 * device record id, while check-in and the org lookup do not.
 */
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TorviRo.Common.PrivafenId;

namespace TorviRo.Common.PrivafenId;

public interface IPrivafenIdFleetClient
{
    Task<FleetCheckInResult> CheckInAsync(string accessToken, string uniqueDeviceId, FleetClientInfo client, CancellationToken ct = default);

    Task<FleetRestrictionsResult> FetchRestrictionsAsync(string accessToken, string deviceRecordId, string uniqueDeviceId, CancellationToken ct = default);

    Task<FleetOrgIdentityResult> FetchOrgIdentityAsync(string accessToken, string uniqueDeviceId, CancellationToken ct = default);

    Task<FleetAccessRequestResult> CreateAccessRequestAsync(string accessToken, string deviceRecordId, string uniqueDeviceId, FleetAccessRequestInput input, CancellationToken ct = default);

    Task<FleetAccessRequestsResult> FetchDeviceAccessRequestsAsync(string accessToken, string deviceRecordId, string uniqueDeviceId, CancellationToken ct = default);
}
