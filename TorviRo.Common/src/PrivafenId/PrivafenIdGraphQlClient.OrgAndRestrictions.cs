/*
 * Sends authenticated GraphQL requests to Privafen ID to read the organisation that manages an
 * account and to add or update a device restriction. QueryOrgIdentityAsync sends its query through
 * SendFleetAsync and copies the organisation id and name into a result. MutateRestrictionAsync
 * sends either an add or an update mutation, decided by whether a revision was given, and passes
 * the HTTP response to MapMutationResponseAsync. SendFleetWithErrorCodeAsync adds request headers,
 * turns the HTTP status and any GraphQL errors into an outcome, and returns data only on success.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TorviRo.Common.PrivafenId.Mapping;

namespace TorviRo.Common.PrivafenId;

/// <summary>
/// GraphQL transport for the Privafen ID device, organisation and restriction calls.
/// </summary>
public sealed partial class PrivafenIdGraphQlClient : IPrivafenIdGraphQlClient, IDisposable, IPrivafenIdRecoveryCodesClient, IPrivafenIdFleetClient, IPrivafenIdPinEscrowClient
{
    /// <summary>
    /// Reads the organisation that manages the account behind the parent token.
    /// </summary>
    public async Task<FleetOrgIdentityResult> QueryOrgIdentityAsync(
        string accessToken, string uniqueDeviceId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(uniqueDeviceId);

        (PrivafenIdGraphQlOutcome outcome, OrgIdentityData? data, string? message) =
            await SendFleetAsync<OrgIdentityData>(
                accessToken,
                uniqueDeviceId,
                OrgIdentityQuery,
                null,
                true,
                "me",
                ct).ConfigureAwait(false);

        // If the call failed or the account has no managing organisation, OrgId and OrgName stay
        // null, so callers must read Outcome to tell the two cases apart.
        return new FleetOrgIdentityResult
        {
            Outcome = outcome,
            OrgId = data?.Me?.ManagedByOrg?.Id,
            OrgName = data?.Me?.ManagedByOrg?.Name,
            ServerMessage = message,
        };
    }

    /// <inheritdoc cref="IPrivafenIdGraphQlClient.MutateRestrictionAsync"/>
    public async Task<MutateRestrictionResult> MutateRestrictionAsync(
        string accessToken,
        string deviceId,
        string featureId,
        IReadOnlyList<PrivafenRestrictedItem> restrictedItems,
        IReadOnlyList<PrivafenMetadataEntry>? rowMetadata,
        int? ifRev,
        bool isEnable,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        ArgumentNullException.ThrowIfNull(restrictedItems);

        // Each item is converted once, here; an empty list is not rejected and is sent as an empty
        // array.
        var wire = restrictedItems.Select(ToInputWire).ToList();
        // An empty metadata list is sent as null, exactly as if no metadata had been passed.
        IReadOnlyList<PrivafenMetadataEntry>? metadata = rowMetadata is { Count: > 0 } ? rowMetadata : null;
        // Only a null ifRev selects add; any value, including 0, selects update. For example,
        // ifRev 0 sends UpdateRestrictionMutation with IfRev 0.
        bool isAdd = ifRev is null;
        string mutation = isAdd ? AddRestrictionMutation : UpdateRestrictionMutation;
        string? operation = isAdd ? "addRestriction" : "updateRestriction";
        object variables = isAdd
            ? new AddRestrictionVariables
            {
                DeviceIds = [deviceId],
                FeatureId = featureId,
                RestrictedItems = wire,
                IsEnable = isEnable,
                Metadata = metadata,
            }
            : new UpdateRestrictionVariables
            {
                DeviceIds = [deviceId],
                FeatureId = featureId,
                RestrictedItems = wire,
                IsEnable = isEnable,
                IfRev = ifRev,
                Metadata = metadata,
            };

        // Network retry is off for this call, while QueryOrgIdentityAsync passes true. A null
        // response means the service could not be reached and is returned as Unreachable, with no
        // other fields set.
        HttpResponseMessage? http = await SendAsync(
            () => BuildRequest(accessToken, mutation, variables),
            allowNetworkRetry: false,
            ct).ConfigureAwait(false);
        if (http is null)
        {
            return new MutateRestrictionResult { Outcome = PrivafenIdGraphQlOutcome.Unreachable };
        }

        // Disposing the response only after MapMutationResponseAsync has been awaited keeps its
        // content readable while it is being mapped.
        using (http)
        {
            return await MapMutationResponseAsync(http, operation, deviceId, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shared fleet-query transport and mapping: sends the query with the device id (when given) and app-name headers,
    /// classifies the HTTP status and GraphQL errors, and returns the first error code alongside the outcome.
    /// </summary>
    private async Task<(PrivafenIdGraphQlOutcome Outcome, TData? Data, string? Message, string? ErrorCode)> SendFleetWithErrorCodeAsync<TData>(
        string accessToken,
        string? uniqueDeviceId,
        string query,
        object? variables,
        bool allowNetworkRetry,
        string? operation,
        CancellationToken ct)
        where TData : class
    {
        // A builder delegate is passed rather than a finished request, so SendAsync creates the
        // request itself.
        HttpResponseMessage? http = await SendAsync(
            () =>
            {
                var request = BuildRequest(accessToken, query, variables);
                // The X-Device-Id header is left out when no device id is given, but the app-name
                // header is added on every request.
                if (uniqueDeviceId is not null)
                    request.Headers.TryAddWithoutValidation("X-Device-Id", uniqueDeviceId);
                request.Headers.TryAddWithoutValidation("app-name", "privafen-guard");
                return request;
            }, allowNetworkRetry, ct).ConfigureAwait(false);
        if (http is null)
        {
            return (PrivafenIdGraphQlOutcome.Unreachable, null, null, null);
        }

        using (http)
        {
            // 401 and 403 return before the body is read, so they carry no message or error code.
            if (http.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (PrivafenIdGraphQlOutcome.Unauthorized, null, null, null);
            }

            if (http.StatusCode == HttpStatusCode.Forbidden)
            {
                return (PrivafenIdGraphQlOutcome.Forbidden, null, null, null);
            }

            // Every other status that is not exactly 200, including other 2xx codes such as 204,
            // is logged and treated as ServerError.
            if (http.StatusCode != HttpStatusCode.OK)
            {
                _logger?.LogWarning(
                    "Privafen ID fleet {Operation} returned unexpected status {Status}.",
                    operation,
                    (int)http.StatusCode);
                return (PrivafenIdGraphQlOutcome.ServerError, null, null, null);
            }

            FleetWireResponse<TData>? wired;
            // The catch handles only JSON, HTTP and IO failures; any other exception, such as a
            // cancellation, propagates to the caller.
            try
            {
                byte[] bytes = await http.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                wired = JsonSerializer.Deserialize<FleetWireResponse<TData>>(bytes, SerializerOptions);
            }
            catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
            {
                _logger?.LogWarning(
                    "Privafen ID fleet {Operation} returned 200 with an unreadable body ({ExceptionType}).",
                    operation,
                    ex.GetType().Name);
                return (PrivafenIdGraphQlOutcome.ServerError, null, "Unreadable response.", null);
            }

            IReadOnlyList<WireGraphQlError>? errors = wired?.Errors;
            // When errors are present, any data in the same body is discarded and null is returned
            // in its place.
            if (errors is { Count: > 0 })
            {
                PrivafenIdGraphQlOutcome outcome = ClassifyErrors(errors);
                // Blank messages are skipped, so errors with messages "A" and "" give "A"; if
                // every message is blank, the empty result becomes a null Message.
                string message = string.Join(
                    "; ",
                    errors.Select(static e => e.Message).Where(static m => !string.IsNullOrWhiteSpace(m)));
                _logger?.LogInformation(
                    "Privafen ID fleet {Operation} returned {Count} error(s); mapped to {Outcome}.",
                    operation,
                    errors.Count,
                    outcome);
                // Takes the first non-blank extension code, even when it is not on the first
                // error.
                string? errorCode = errors
                    .Select(static e => e.Extensions?.Code)
                    .FirstOrDefault(static c => !string.IsNullOrWhiteSpace(c));
                return (outcome, null, message.Length > 0 ? message : null, errorCode);
            }

            // Data can still be null here if the body was JSON null or had no data field.
            return (PrivafenIdGraphQlOutcome.Success, wired?.Data, null, null);
        }
    }
}
