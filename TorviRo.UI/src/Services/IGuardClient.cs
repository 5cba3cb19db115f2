/*
 * Declares the asynchronous Guard calls the UI depends on: reading the config and writing config
 * sections, PIN unlock, Privafen ID pairing and auth state, fleet enrollment, local user accounts
 * and browser extension status. Most calls that change pairing, fleet membership or accounts
 * require a session token, ApplySectionsAsync takes one optionally, and the reads take none.
 */
using System.Text.Json;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;

namespace TorviRo.UI.Services;

/// <summary>The Guard service calls the setup wizard makes.</summary>
public interface IGuardClient
{
    Task<GuardConfig> GetConfigAsync();

    Task<ApplyConfigSectionsResponse> ApplySectionsAsync(long baseRevision, IReadOnlyDictionary<string, JsonElement> sections, string? sessionToken = null);

    Task<UnlockPinResponse> UnlockAsync(string pin);

    Task<BeginPrivafenIdPairingResponse> BeginPrivafenIdPairingAsync(string sessionToken, PrivafenIdDeviceMode mode, string childName, string lockPin, string deviceName);

    Task<GetPrivafenIdPairingStatusResponse> GetPrivafenIdPairingStatusAsync();

    Task<CancelPrivafenIdPairingResponse> CancelPrivafenIdPairingAsync();

    /// <summary>
    /// This is the only call here that accepts a cancellation token.
    /// </summary>
    Task<GetPrivafenIdAuthStateResponse> GetPrivafenIdAuthStateAsync(CancellationToken cancellationToken = default);

    Task<PreviewFleetEnrollmentResponse> PreviewFleetEnrollmentAsync(string code, string sessionToken);

    Task<JoinFleetResponse> JoinFleetAsync(string code, string? personId, string? personName, string sessionToken);

    Task<ListUserAccountsResponse> ListUserAccountsAsync();

    Task<CreateChildAccountResponse> CreateChildAccountAsync(string username, string? password, string sessionToken);

    Task<DemoteAccountToStandardResponse> DemoteAccountToStandardAsync(string username, string sessionToken);

    Task<ResetAccountPasswordResponse> ResetAccountPasswordAsync(string username, string newPassword, string sessionToken);

    Task<GetBrowserExtensionStatusResponse> GetBrowserExtensionStatusAsync();
}
