/*
 * Contract for storing a device's guard PIN on the server, reading a pending PIN reset, and
 * acknowledging that reset by its revision number.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.PrivafenId;

public interface IPrivafenIdPinEscrowClient
{
    Task<PinEscrowResult> SetGuardPinAsync(string accessToken, string deviceId, string pin, CancellationToken ct = default);

    Task<PinEscrowResult> GetPendingPinResetAsync(string accessToken, string deviceId, CancellationToken ct = default);

    Task<PinEscrowResult> AckPinResetAsync(string accessToken, string deviceId, int rev, CancellationToken ct = default);
}
