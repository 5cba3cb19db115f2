/*
 * Contract for pairing a device with Privafen ID and getting its tokens. A device code is minted
 * with a mode, child name, lock PIN and unique device id, then its status is polled and it is
 * redeemed using the code and mint secret. Fleet devices preview and redeem an enrollment code
 * instead. Tokens are renewed from a refresh token, and write delegation takes the device record
 * id, a pairing credential and the lock PIN.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.PrivafenId;

public interface IPrivafenIdAuthClient
{
    Task<DeviceCodeMintResult> MintDeviceCodeAsync(PrivafenIdDeviceMode mode, string childName, string lockPin, string uniqueDeviceId, CancellationToken ct = default);

    Task<PairingStatusResult> GetPairingStatusAsync(string code, string mintSecret, CancellationToken ct = default);

    Task<PrivafenIdAuthResult> RedeemDeviceCodeAsync(PrivafenIdDeviceMode mode, string code, string mintSecret, string deviceName, string uniqueDeviceId, CancellationToken ct = default);

    Task<PrivafenIdAuthResult> RefreshAsync(string refreshToken, CancellationToken ct = default);

    Task<PrivafenIdDelegationResult> DelegateWritesAsync(string deviceRecordId, string pairingCredential, string lockPin, CancellationToken ct = default);

    /// <summary>
    /// Takes only the code, unlike RedeemFleetEnrollmentAsync, which also needs a person claim,
    /// device name, unique device id and app version.
    /// </summary>
    Task<FleetPreviewResult> PreviewFleetEnrollmentAsync(string code, CancellationToken ct = default);

    Task<PrivafenIdAuthResult> RedeemFleetEnrollmentAsync(string code, FleetPersonClaim person, string deviceName, string uniqueDeviceId, string appVersion, CancellationToken ct = default);
}
