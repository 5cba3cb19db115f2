/*
 * Drives the GraphQL client and the access request service against a stubbed endpoint that answers
 * by inspecting the request body. It checks the request shape: POST to the endpoint, bearer token,
 * device header and variable names. It also checks how HTTP statuses, malformed bodies and GraphQL
 * error codes map to outcomes, that only queries are sent again after a network failure, and how a
 * restriction write picks this device's revision out of a list.
 */
using System.Net;
using System.Text.Json.Nodes;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.PrivafenId.Mapping;
using TorviRo.Common.Security;
using static TorviRo.Common.PrivafenId.PrivafenIdGraphQlOutcome;

namespace TorviRo.Common.Tests.ServiceJobs;

public class PrivafenIdGraphQlClientTests
{
    static readonly Uri Endpoint = new("https://id.test/graphql");

    /// <summary>
    /// A token store that returns the given tokens and ignores writes, so the service sees a
    /// fleet-mode sign-in without any storage.
    /// </summary>
    sealed class Tokens(PrivafenIdTokens tokens) : IAuthTokenStore
    {
        public PrivafenIdTokens Load() => tokens;
        public void Save(PrivafenIdTokens _) { }
        public void Clear() { }
    }

    /// <summary>
    /// Gives every caller the fixed uid-1, which must appear in the X-Device-Id header.
    /// </summary>
    sealed class Ids : IDeviceIdentityStore
    {
        public string GetOrCreateDeviceId() => "uid-1";
        public void Clear() { }
    }

    [Fact]
    public async Task RecoveryCodesAreUploadedAndTheStateReadBack()
    {
        // The stub answers the mutation when the body names setDeviceRecoveryCodes and the state
        // query otherwise, so one handler serves both calls.
        var handler = new StubHandler((_, body) => StubHandler.Json(body.Contains("setDeviceRecoveryCodes")
            ? """{"data":{"setDeviceRecoveryCodes":true}}"""
            : """{"data":{"deviceRecoveryCodesState":{"shownSetVersion":1,"pendingSetVersion":2,"unusedCount":5,"regenerateRequested":false}}}"""));
        using var client = new PrivafenIdGraphQlClient(handler, Endpoint);
        var codes = new RecoveryCodeGenerator().Generate();

        var set = await client.SetCodesAsync("tok", "dev-1", null, 2, codes);
        var state = await client.GetStateAsync("tok", "dev-1", null);

        Assert.True(set.Accepted);
        Assert.Equal(new DeviceRecoveryCodesState(1, 2, 5, false), state.State);
        var (request, sent) = handler.Sent[0];
        Assert.Equal((HttpMethod.Post, Endpoint, "Bearer tok"), (request.Method, request.RequestUri, request.Headers.Authorization?.ToString()));
        var variables = JsonNode.Parse(sent)!["variables"]!.AsObject();
        // The variables object holds exactly deviceId, setVersion and codes in that order, and
        // each code is sent as its id.
        Assert.Equal(["deviceId", "setVersion", "codes"], variables.Select(v => v.Key));
        Assert.Equal(codes.Select(c => c.Id.ToString()), variables["codes"]!.AsArray().Select(c => (string)c!["id"]!));
    }

    [Fact]
    public async Task AccessRequestGoesOutForTheFleetDeviceAndIsCached()
    {
        var handler = new StubHandler((_, body) => StubHandler.Json(body.Contains("a.test")
            ? """{"data":{"createAccessRequest":{"id":"r1","host":"a.test","state":"PENDING"}}}"""
            : """{"errors":[{"message":"too many","extensions":{"code":"PENDING_LIMIT_REACHED"}}]}"""));
        using var client = new PrivafenIdGraphQlClient(handler, Endpoint);
        // In fleet mode the GraphQL deviceId variable is the fleet record id rec-1, while the
        // header keeps the local uid-1.
        var tokens = new PrivafenIdTokens { AccessToken = "tok", Mode = PrivafenIdDeviceMode.Fleet, Fleet = new("rec-1") };
        var service = new AccessRequestService(client, new Tokens(tokens), new Ids(), new InMemoryAccessRequestCache());

        // The second host is refused with PENDING_LIMIT_REACHED. The service turns that code into
        // a typed error that keeps the server message, and caches only the request that succeeded.
        var sent = await service.SubmitAsync(new() { Host = "a.test", BlockReason = FleetAccessRequestBlockReasons.BlockedSite });
        var refused = await service.SubmitAsync(new() { Host = "b.test", BlockReason = FleetAccessRequestBlockReasons.BlockedSite });

        Assert.Equal((Success, "PENDING"), (sent!.Outcome, sent.Request!.State));
        Assert.Equal((ServerError, FleetAccessRequestError.PendingLimitReached, "too many"), (refused!.Outcome, refused.Error, refused.ServerMessage));
        Assert.Equal(["r1"], service.Snapshot()!.Select(r => r.Id));
        Assert.Equal("uid-1", handler.Sent[0].Request.Headers.GetValues("X-Device-Id").Single());
        Assert.Equal("rec-1", (string)JsonNode.Parse(handler.Sent[0].Body)!["variables"]!["deviceId"]!);
    }

    /// <summary>
    /// When there are several GraphQL errors, a SUPERVISION_REVOKED code anywhere in the list
    /// decides the outcome. An error without a code is a server error.
    /// </summary>
    [Theory]
    [InlineData(401, "", Unauthorized)]
    [InlineData(403, "", Forbidden)]
    [InlineData(502, "", ServerError)]
    [InlineData(200, "not json", ServerError)]
    [InlineData(200, """{"errors":[{"message":"x","extensions":{"code":"OTHER"}},{"message":"y","extensions":{"code":"SUPERVISION_REVOKED"}}]}""", SupervisionRevoked)]
    [InlineData(200, """{"errors":[{"message":"gone"}]}""", ServerError)]
    [InlineData(200, """{"data":{"fleetDeviceRestrictions":[{"featureId":"web","isEnable":true,"rev":4,"restrictedItems":[{"type":"WEB","value":"a.test"}]}]}}""", Success)]
    public async Task FleetAnswersMapToOutcomes(int status, string body, PrivafenIdGraphQlOutcome expected)
    {
        using var client = new PrivafenIdGraphQlClient(new StubHandler((_, _) => StubHandler.Json(body, (HttpStatusCode)status)), Endpoint);

        var result = await client.FetchRestrictionsAsync("tok", "rec-1", "uid-1");

        Assert.Equal(expected, result.Outcome);
        // Restrictions are empty on every failure; on success the first item's value comes
        // through.
        Assert.Equal(expected == Success ? "a.test" : null, result.Restrictions.SingleOrDefault()?.RestrictedItems[0].Value);
    }

    [Fact]
    public async Task OnlyQueriesAreSentAgainAfterANetworkFailure()
    {
        // Only the second handler call succeeds; every other call throws as a network failure.
        var calls = 0;
        var handler = new StubHandler((_, _) => ++calls == 2
            ? StubHandler.Json("""{"data":{"deviceAccessRequests":[]}}""")
            : throw new HttpRequestException("down"));
        using var client = new PrivafenIdGraphQlClient(handler, Endpoint);

        var query = await client.FetchDeviceAccessRequestsAsync("tok", "rec-1", "uid-1");
        var mutation = await client.CheckInAsync("tok", "uid-1", new FleetClientInfo("pc", "1.0", "10.0"));
        var twiceDown = await client.FetchDeviceAccessRequestsAsync("tok", "rec-1", "uid-1");

        // The count of 5 adds up as follows. The first query fails, is sent again and succeeds
        // (calls 1 and 2). The check-in mutation is sent once and fails (call 3). The last query
        // fails and is sent once more (calls 4 and 5).
        Assert.Equal((Success, Unreachable, Unreachable, 5), (query.Outcome, mutation.Outcome, twiceDown.Outcome, calls));
    }

    [Fact]
    public async Task RestrictionWriteAddsOrUpdatesAndReadsThisDevicesRev()
    {
        // addRestriction( with its parenthesis marks the add mutation; any other body gets a
        // CONFLICT error.
        var handler = new StubHandler((_, body) => StubHandler.Json(body.Contains("addRestriction(")
            ? """{"data":{"addRestriction":[{"deviceId":"other","rev":9},{"deviceId":"dev-1","rev":1}]}}"""
            : """{"errors":[{"message":"stale","extensions":{"code":"CONFLICT"}}]}"""));
        using var client = new PrivafenIdGraphQlClient(handler, Endpoint);
        PrivafenRestrictedItem[] items = [new(PrivafenItemTypes.Web, "a.test", PrivafenBlockingModes.Always)];

        // With no ifRev the client sends the add mutation and reads rev 1 from dev-1's entry, not
        // 9 from the other device. With ifRev 3 it sends a request carrying ifRev, and the
        // CONFLICT code becomes Conflict with the server message.
        var added = await client.UpdateRestrictionAsync("tok", "dev-1", "web", true, items, ifRev: null);
        var stale = await client.UpdateRestrictionAsync("tok", "dev-1", "web", true, items, ifRev: 3);

        Assert.Equal((Success, 1), (added.Outcome, added.Rev));
        Assert.Equal((Conflict, "stale"), (stale.Outcome, stale.ServerMessage));
        Assert.Equal(3, (int)JsonNode.Parse(handler.Sent[1].Body)!["variables"]!["ifRev"]!);
    }
}
