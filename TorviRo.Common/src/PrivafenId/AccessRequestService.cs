/*
 * Sends a site-access request to the fleet service and keeps the local cache in step with what the
 * server accepted. Submitting and reading both first derive a fleet session from the stored
 * tokens. Without a session, SubmitAsync returns null, and Snapshot returns null rather than an
 * empty list. A successful submission is merged into the cache under the session's device record
 * id, and the server result is handed back whether or not it succeeded.
 */
using Microsoft.Extensions.Logging;

namespace TorviRo.Common.PrivafenId;

// Write side and read side of the site-access queue.
public interface IAccessRequestService
{
    Task<FleetAccessRequestResult?> SubmitAsync(FleetAccessRequestInput input, CancellationToken ct = default);

    // The cached queue for the claimed device; null without a fleet session.
    IReadOnlyList<FleetAccessRequest>? Snapshot();

    // Whether this install can ask the guardian anything at all.
    bool HasFleetSession => Snapshot() is not null;
}

public sealed class AccessRequestService : IAccessRequestService
{
    private readonly IPrivafenIdFleetClient _client;
    private readonly IAuthTokenStore _tokens;
    private readonly IDeviceIdentityStore _ids;
    private readonly IAccessRequestCache _cache;
    private readonly ILogger? _logger;

    public AccessRequestService(IPrivafenIdFleetClient client, IAuthTokenStore tokens,
                                IDeviceIdentityStore ids, IAccessRequestCache cache,
                                ILogger<AccessRequestService>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger;
    }

    public async Task<FleetAccessRequestResult?> SubmitAsync(FleetAccessRequestInput input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Without a fleet session there is no request to make.
        if (FleetSession() is not { } session) return null;

        var result = await _client.CreateAccessRequestAsync(
            session.Token, session.RecordId, _ids.GetOrCreateDeviceId(), input, ct).ConfigureAwait(false);

        // A success that carries no request is treated like a refusal: nothing is cached and a
        // warning is logged.
        if (result.Outcome == PrivafenIdGraphQlOutcome.Success && result.Request is { } request)
        {
            _cache.Upsert(session.RecordId, request);
            _logger?.LogInformation("Site access request sent ({State}).", request.State);
        }
        else
        {
            _logger?.LogWarning("Site access request refused: {Outcome} {Error}.", result.Outcome, result.Error);
        }

        return result;
    }

    public IReadOnlyList<FleetAccessRequest>? Snapshot()
        => FleetSession() is { } session ? _cache.Snapshot(session.RecordId) : null;

    /// <summary>
    /// A session needs Fleet mode, fleet details present, and a non-blank access token and device
    /// record id; if any of these fails, the result is null.
    /// </summary>
    private (string Token, string RecordId)? FleetSession()
    {
        var tokens = _tokens.Load();
        if (tokens is not { Mode: PrivafenIdDeviceMode.Fleet, Fleet: { } fleet } ||
            string.IsNullOrWhiteSpace(tokens.AccessToken) || string.IsNullOrWhiteSpace(fleet.DeviceRecordId))
        {
            return null;
        }

        return (tokens.AccessToken, fleet.DeviceRecordId);
    }
}
