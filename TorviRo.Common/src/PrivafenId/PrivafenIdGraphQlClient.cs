/*
 * Sends PIN escrow and recovery-code GraphQL operations through the shared SendAsync and
 * BuildRequest path and turns each HTTP reply into a typed result carrying a
 * PrivafenIdGraphQlOutcome. The three PIN escrow calls go through RunPinEscrowAsync, which maps
 * status codes, a non-empty `errors` array, a missing data field, a false value or a pending {
 * rev, pin } object. The recovery-code calls go through SendRecoveryCodesAsync, which returns a
 * RecoveryCodesAnswer with a payload cloned out of the parsed document. State reads then parse
 * that payload with ReadState, and mutations require it to be a JSON boolean.
 */
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviRo.Common.Security;
using Microsoft.Extensions.Logging;

namespace TorviRo.Common.PrivafenId;

public sealed partial class PrivafenIdGraphQlClient : IPrivafenIdGraphQlClient, IDisposable, IPrivafenIdFleetClient, IPrivafenIdPinEscrowClient, IPrivafenIdRecoveryCodesClient
{
    /// <summary>
    /// Checks all three arguments before any request is made: null throws ArgumentNullException,
    /// and empty or whitespace throws ArgumentException. The answer is read from the
    /// `setDeviceGuardPin` field under `data`.
    /// </summary>
    public async Task<PinEscrowResult> SetGuardPinAsync(string accessToken, string deviceId, string pin, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);
        return await RunPinEscrowAsync(
            accessToken,
            SetGuardPinMutation,
            new PinVariables { DeviceId = deviceId, Pin = pin },
            "setDeviceGuardPin",
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only DeviceId is set, so Pin is left out of the serialized variables. A success result
    /// carries Pending only when the server reports a complete pending reset.
    /// </summary>
    public async Task<PinEscrowResult> GetPendingPinResetAsync(string accessToken, string deviceId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return await RunPinEscrowAsync(
            accessToken,
            PendingPinResetQuery,
            new PinVariables { DeviceId = deviceId },
            "devicePendingPinReset",
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Acknowledges a pending reset by its revision number; rev is sent exactly as given, with no
    /// range check here.
    /// </summary>
    public async Task<PinEscrowResult> AckPinResetAsync(string accessToken, string deviceId, int rev, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        return await RunPinEscrowAsync(
            accessToken,
            AckPinResetMutation,
            new PinVariables { DeviceId = deviceId, Rev = rev },
            "ackDevicePinReset",
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared path for the PIN escrow calls, where field names the property under `data` that holds
    /// the answer. The checks run in this order: no response, 401, 403, any other non-200 status,
    /// an unreadable body, GraphQL errors, missing data, then the value itself.
    /// </summary>
    private async Task<PinEscrowResult> RunPinEscrowAsync(
        string accessToken,
        string query,
        PinVariables variables,
        string field,
        CancellationToken ct)
    {
        // The request is passed as a factory so SendAsync builds it itself, and a null response is
        // reported as Unreachable.
        using var response = await SendAsync(() => BuildRequest(accessToken, query, variables), false, ct).ConfigureAwait(false);
        if (response is null)
            return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.Unreachable };

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.Unauthorized };
        // 403 is a backend permission rejection; it is surfaced as its own outcome.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.Forbidden };
        // Any other status, such as 500 or 204, becomes ServerError with no message.
        if (response.StatusCode != HttpStatusCode.OK)
            return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.ServerError };

        JsonDocument document;
        // Only read and parse failures are turned into a result. Other exceptions, including
        // cancellation through ct, propagate to the caller.
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            document = JsonDocument.Parse(bytes);
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
        {
            return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.ServerError, ServerMessage = "Unreadable response." };
        }

        // The document is disposed at the end of this block, so only copied values (an int and a
        // string) leave it inside the result.
        using (document)
        {
            var root = document.RootElement;

            // GraphQL signals validation/resolver failures inside a 200 body. Treat an `errors`
            // array as a failure regardless of whether `data` is present.
            if (root.TryGetProperty("errors", out var errorsElement) &&
                errorsElement.ValueKind == JsonValueKind.Array &&
                errorsElement.GetArrayLength() > 0)
            {
                // ClassifyErrors collapses all entries into a single outcome, which becomes the
                // result's Outcome.
                var errors = JsonSerializer.Deserialize<List<WireGraphQlError>>(errorsElement.GetRawText(), SerializerOptions) ?? [];
                var classified = ClassifyErrors(errors);
                _logger?.LogInformation(
                    "Privafen ID PIN escrow ({Field}) returned {Count} error(s); mapped to {Outcome}.",
                    field,
                    errors.Count,
                    classified);
                // Blank messages are dropped before joining, so messages "bad pin" and "" give
                // "bad pin". If every message is blank, ServerMessage is an empty string, not
                // null.
                return new PinEscrowResult
                {
                    Outcome = classified,
                    ServerMessage = string.Join("; ", errors.Select(e => e.Message).Where(m => !string.IsNullOrWhiteSpace(m)))
                };
            }

            // A field that is present but holds JSON null passes this check and ends as Success
            // with no pending reset.
            if (!root.TryGetProperty("data", out var dataElement) ||
                dataElement.ValueKind != JsonValueKind.Object ||
                !dataElement.TryGetProperty(field, out var valueElement))
            {
                return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.ServerError, ServerMessage = "Missing data." };
            }

            // A Boolean false means the server declined the write; surface it as a server error.
            if (valueElement.ValueKind == JsonValueKind.False)
                return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.ServerError, ServerMessage = "Server declined." };

            // devicePendingPinReset returns { rev, pin } when a reset is pending, else null.
            // A pending object with a missing, non-string or empty pin is not reported as pending.
            if (valueElement.ValueKind == JsonValueKind.Object
                && valueElement.TryGetProperty("rev", out var revElement)
                && revElement.TryGetInt32(out var rev)
                && valueElement.TryGetProperty("pin", out var pinElement)
                && pinElement.ValueKind == JsonValueKind.String
                && pinElement.GetString() is { Length: > 0 } pin)
            {
                // For example, {"rev":3,"pin":"1234"} gives Success with Pending (3, "1234"),
                // while {"rev":3,"pin":""} or a fractional rev such as 3.5 falls through to plain
                // Success.
                return new PinEscrowResult
                {
                    Outcome = PrivafenIdGraphQlOutcome.Success,
                    Pending = new PendingPinReset(rev, pin)
                };
            }

            // Covers a bare acknowledgement, "no pending reset" (null) and any malformed pending
            // object: all succeed with no pending reset.
            return new PinEscrowResult { Outcome = PrivafenIdGraphQlOutcome.Success };
        }
    }

    /// <summary>
    /// A null credential is omitted from the variables. A non-success outcome passes through with
    /// its message and error code, and a success is only reported when ReadState yields a state.
    /// </summary>
    public async Task<RecoveryCodesStateResult> GetStateAsync(string accessToken, string deviceRecordId, string? credential, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRecordId);

        var variables = new RecoveryCodesVariables { DeviceId = deviceRecordId, Credential = credential };
        var answer = await SendRecoveryCodesAsync(accessToken, RecoveryCodesStateQuery, variables, "deviceRecoveryCodesState", ct).ConfigureAwait(false);
        if (answer.Outcome != PrivafenIdGraphQlOutcome.Success)
            return new RecoveryCodesStateResult { Outcome = answer.Outcome, ServerMessage = answer.Message, ErrorCode = answer.ErrorCode };

        // ReadState returns null for a JSON null payload as well as for an object missing any
        // required field.
        var state = ReadState(answer.Payload);
        if (state is null)
        {
            // A 200 body without a usable state is a contract mismatch, not an empty feature.
            _logger?.LogWarning("Privafen ID recovery codes (deviceRecoveryCodesState) answered without a usable state.");
            return new RecoveryCodesStateResult { Outcome = PrivafenIdGraphQlOutcome.ServerError, ServerMessage = "No usable state." };
        }

        return new RecoveryCodesStateResult { Outcome = PrivafenIdGraphQlOutcome.Success, State = state };
    }

    /// <summary>
    /// Checks the whole set before anything is sent: the count must run from 1 to MaxCodesPerSet,
    /// every entry must be non-null and normalizable, and the formatted ids must be distinct. Any
    /// violation throws ArgumentException and no request is made.
    /// </summary>
    public async Task<RecoveryCodesMutationResult> SetCodesAsync(
        string accessToken,
        string deviceRecordId,
        string? credential,
        int setVersion,
        IReadOnlyList<GeneratedRecoveryCode> codes,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRecordId);
        ArgumentNullException.ThrowIfNull(codes);
        // An empty list and an oversized list are both rejected; the message reports the count
        // actually received.
        if (codes.Count is 0 or > RecoveryCodeStore.MaxCodesPerSet)
            throw new ArgumentException($"A set has 1 to {RecoveryCodeStore.MaxCodesPerSet} codes, got {codes.Count}.", nameof(codes));

        var wire = new List<RecoveryCodeInputWire>(codes.Count);
        foreach (var generated in codes)
        {
            // A null entry throws ArgumentNullException with the parameter name "code" rather than
            // "codes".
            ArgumentNullException.ThrowIfNull(generated, "code");
            // Only the normalized form produced by TryNormalize goes on the wire; the caller's
            // original spelling of the code is not sent.
            if (!RecoveryCodeAlphabet.TryNormalize(generated.Code, out var normalized))
                throw new ArgumentException($"Code {generated.Id} is not a recovery code.", nameof(codes));
            wire.Add(new RecoveryCodeInputWire { Id = FormatCodeId(generated.Id), Code = normalized });
        }

        // Ids are compared after "D" formatting, so two equal Guids in the set always collide
        // under ordinal comparison.
        if (wire.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != wire.Count)
            throw new ArgumentException("Code ids must be distinct.", nameof(codes));

        var variables = new RecoveryCodesVariables
        {
            DeviceId = deviceRecordId,
            Credential = credential,
            SetVersion = setVersion,
            Codes = wire
        };

        // setVersion is forwarded unchanged, and the server's boolean answer becomes Accepted.
        return await RunRecoveryCodesMutationAsync(accessToken, SetRecoveryCodesMutation, variables, "setDeviceRecoveryCodes", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Confirms the set identified by setVersion. Codes are omitted from the variables because the
    /// Codes member is left null.
    /// </summary>
    public async Task<RecoveryCodesMutationResult> ConfirmAsync(string accessToken, string deviceRecordId, string? credential, int setVersion, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRecordId);

        var variables = new RecoveryCodesVariables { DeviceId = deviceRecordId, Credential = credential, SetVersion = setVersion };
        return await RunRecoveryCodesMutationAsync(accessToken, ConfirmRecoveryCodesMutation, variables, "confirmDeviceRecoveryCodes", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Identifies the used code by its Guid in the same "D" format that SetCodesAsync sends.
    /// </summary>
    public async Task<RecoveryCodesMutationResult> ReportUsedAsync(string accessToken, string deviceRecordId, string? credential, Guid codeId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRecordId);

        var variables = new RecoveryCodesVariables { DeviceId = deviceRecordId, Credential = credential, CodeId = FormatCodeId(codeId) };
        return await RunRecoveryCodesMutationAsync(accessToken, ReportRecoveryCodeUsedMutation, variables, "reportRecoveryCodeUsed", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The "D" format is 32 hex digits in hyphenated 8-4-4-4-12 groups, without braces.
    /// </summary>
    internal static string FormatCodeId(Guid codeId) => codeId.ToString("D");

    /// <summary>
    /// An Accepted of false still carries Outcome Success, so callers must check Accepted as well
    /// as Outcome. A missing payload or a non-boolean payload, including JSON null, becomes
    /// ServerError.
    /// </summary>
    private async Task<RecoveryCodesMutationResult> RunRecoveryCodesMutationAsync(string accessToken, string query, RecoveryCodesVariables variables, string field, CancellationToken ct)
    {
        var answer = await SendRecoveryCodesAsync(accessToken, query, variables, field, ct).ConfigureAwait(false);
        if (answer.Outcome != PrivafenIdGraphQlOutcome.Success)
            return new RecoveryCodesMutationResult { Outcome = answer.Outcome, ServerMessage = answer.Message, ErrorCode = answer.ErrorCode };

        // A reply that is not a JSON boolean is a contract violation.
        return answer.Payload?.ValueKind switch
        {
            JsonValueKind.True => new RecoveryCodesMutationResult { Outcome = PrivafenIdGraphQlOutcome.Success, Accepted = true },
            JsonValueKind.False => new RecoveryCodesMutationResult { Outcome = PrivafenIdGraphQlOutcome.Success, Accepted = false },
            _ => new RecoveryCodesMutationResult { Outcome = PrivafenIdGraphQlOutcome.ServerError, ServerMessage = "Missing data." }
        };
    }

    /// <summary>
    /// Uses the same status mapping as PIN escrow, but also logs unexpected statuses and unreadable
    /// bodies, tolerates malformed error entries, requires an object root and extracts a
    /// machine-readable error code.
    /// </summary>
    private async Task<RecoveryCodesAnswer> SendRecoveryCodesAsync(string accessToken, string query, RecoveryCodesVariables variables, string field, CancellationToken ct)
    {
        using var response = await SendAsync(() => BuildRequest(accessToken, query, variables), false, ct).ConfigureAwait(false);
        if (response is null)
            return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.Unreachable, Payload: null, Message: null, ErrorCode: null);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.Unauthorized, Payload: null, Message: null, ErrorCode: null);
        // A backend permission rejection is its own outcome, as in PIN escrow.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.Forbidden, Payload: null, Message: null, ErrorCode: null);
        // The status is logged as its number, for example 502.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            // The status code is logged, never the token that answered it.
            _logger?.LogWarning("Privafen ID recovery codes ({Field}) returned unexpected status {Status}.", field, (int)response.StatusCode);
            return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.ServerError, Payload: null, Message: null, ErrorCode: null);
        }

        JsonDocument document;
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            document = JsonDocument.Parse(bytes);
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
        {
            _logger?.LogWarning(ex, "Privafen ID recovery codes ({Field}) returned 200 with an unreadable body ({ExceptionType}).", field, ex.GetType().Name);
            return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.ServerError, Payload: null, Message: "Unreadable response.", ErrorCode: null);
        }

        using (document)
        {
            var root = document.RootElement;
            // The object check comes first because JsonElement.TryGetProperty throws
            // InvalidOperationException on a non-object root, such as a top-level array.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("errors", out var errorsElement)
                && errorsElement.ValueKind == JsonValueKind.Array
                && errorsElement.GetArrayLength() > 0)
            {
                List<WireGraphQlError> errors;
                try
                {
                    // If the entries do not match the WireGraphQlError shape, the list falls back
                    // to empty and ClassifyErrors receives no entries.
                    errors = JsonSerializer.Deserialize<List<WireGraphQlError>>(errorsElement.GetRawText(), SerializerOptions) ?? [];
                }
                catch (JsonException)
                {
                    errors = [];
                }

                var classified = ClassifyErrors(errors);
                // The count comes from the raw array, so it stays accurate even when
                // deserialization fell back to an empty list.
                _logger?.LogInformation("Privafen ID recovery codes ({Field}) returned {Count} error(s); mapped to {Outcome}.", field, errorsElement.GetArrayLength(), classified);

                // The first machine-readable `extensions.code` the server sent rides along on the answer.
                var serverMessage = string.Join("; ", errors.Select(e => e.Message).Where(m => !string.IsNullOrWhiteSpace(m)));
                // With codes null, " ", "A" and "B", errorCode becomes "A"; if no entry has a
                // non-blank code, it is null.
                var errorCode = errors.Select(e => e.Extensions?.Code).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

                // An empty joined message is sent as null, so callers never see "" as a server
                // message.
                return new RecoveryCodesAnswer(classified, Payload: null, Message: serverMessage.Length > 0 ? serverMessage : null, ErrorCode: errorCode);
            }

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("data", out var dataElement)
                || dataElement.ValueKind != JsonValueKind.Object
                || !dataElement.TryGetProperty(field, out var valueElement))
            {
                // A field present with JSON null is not caught here. It continues as Success with
                // a Null payload, which ReadState and the mutation switch then reject.
                return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.ServerError, Payload: null, Message: "Missing data.", ErrorCode: null);
            }

            // Cloned out of the document, which is disposed when this returns.
            return new RecoveryCodesAnswer(PrivafenIdGraphQlOutcome.Success, Payload: valueElement.Clone(), Message: null, ErrorCode: null);
        }
    }

    /// <summary>
    /// Returns null on any shape mismatch. shownSetVersion and unusedCount must be Int32 numbers,
    /// regenerateRequested must be a boolean, and pendingSetVersion is optional. For example,
    /// {"shownSetVersion":2,"pendingSetVersion":null,"unusedCount":8,"regenerateRequested":false}
    /// gives (2, null, 8, false).
    /// </summary>
    private static DeviceRecoveryCodesState? ReadState(JsonElement? payload)
    {
        // The selection set only ever asks for these fields, so a missing key is contract drift, not
        // a default. `regenerateRequested` stays non-nullable for the caller and therefore must be a
        // JSON boolean.
        if (payload is not { ValueKind: JsonValueKind.Object } state
            || !TryGetInt(state, "shownSetVersion", out var shownSetVersion)
            || !TryGetInt(state, "unusedCount", out var unusedCount)
            || !state.TryGetProperty("regenerateRequested", out var regenerateElement)
            || regenerateElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        int? pendingSetVersion = null;
        // An absent key and an explicit null both mean no pending set. A present value that is not
        // an Int32, such as "3", rejects the whole state instead of being ignored.
        if (state.TryGetProperty("pendingSetVersion", out var pendingElement) && pendingElement.ValueKind != JsonValueKind.Null)
        {
            // The value is read again through TryGetInt so the Number-kind check also applies
            // here.
            if (!TryGetInt(state, "pendingSetVersion", out var pending))
                return null;
            pendingSetVersion = pending;
        }

        return new DeviceRecoveryCodesState(shownSetVersion, pendingSetVersion, unusedCount, regenerateElement.GetBoolean());
    }

    /// <summary>
    /// The kind check must come before TryGetInt32, which throws on non-number elements. Fractional
    /// or out-of-range numbers such as 2.5 or 3000000000 return false, and value is 0 whenever the
    /// method fails.
    /// </summary>
    private static bool TryGetInt(JsonElement element, string name, out int value)
    {
        value = 0;
        return element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.Number && child.TryGetInt32(out value);
    }

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RetryBackoff = TimeSpan.FromMilliseconds(250);
    // Members left null are not sent, so one variables record serves operations that declare fewer variables.
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    // Exact wire shapes for each operation.
    private sealed record CreateAccessRequestVariables
    {
        /// <summary>
        /// The JsonPropertyName attributes fix the wire names, so they do not depend on the Web
        /// naming policy in SerializerOptions.
        /// </summary>
        [JsonPropertyName("deviceId")]
        public required string DeviceId { get; init; }

        [JsonPropertyName("input")]
        public required CreateAccessRequestInputWire Input { get; init; }
    }

    private sealed partial record CreateAccessRequestInputWire
    {
        [JsonPropertyName("kind")]
        public required string Kind { get; init; }

        /// <summary>
        /// These members are required yet nullable: every initializer must set them, but null
        /// values are dropped from the JSON by WhenWritingNull.
        /// </summary>
        [JsonPropertyName("host")]
        public required string? Host { get; init; }

        [JsonPropertyName("relatedHosts")]
        public required IReadOnlyList<string>? RelatedHosts { get; init; }

        [JsonPropertyName("blockReason")]
        public required string? BlockReason { get; init; }

        [JsonPropertyName("reason")]
        public required string? Reason { get; init; }
    }
}
