/*
 * Checks the fleet check-in path: device posture is probed, sent through the check-in client, and
 * signed commands in the reply are run and then acknowledged. The reporter is driven by a settable
 * clock. Its first call only picks a start time. A later call sends a posture hash and, when the
 * server answers need, sends again with the full posture. Acks for commands run on one call go out
 * with the next. A second test maps raw HTTP replies to check-in outcomes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using TorviRo.Common.Commands;
using TorviRo.Common.Posture;
using TorviRo.Common.PrivafenId;

namespace TorviRo.Common.Tests.ServiceJobs;

public class FleetCheckInTests
{
    static readonly Uri Url = new("https://fleet.test/api/device/checkin");

    /// <summary>
    /// Every probe answers at once except OsEdition, which throws an exception whose message holds
    /// a path. The report must name only the probe and the exception type.
    /// </summary>
    sealed class Probe : IPostureProbe
    {
        public string OsVersion() => "10.0";
        public string OsBuild() => "26100";
        public string OsEdition() => throw new UnauthorizedAccessException("C:\\secret");
        public PostureState DiskEncryption() => PostureState.On;
        public PostureState Tpm() => PostureState.On;
        public PostureState SecureBoot() => PostureState.On;
        public PostureState Firewall() => PostureState.On;
        public PostureState AntivirusEnabled() => PostureState.On;
        public PostureState AntivirusSignaturesCurrent() => PostureState.Off;
        public PostureState ScreenLock() => PostureState.Unknown;
        public PostureState AutomaticUpdates() => PostureState.On;
        public DateTimeOffset? LastUpdateInstalledUtc() => null;
    }

    [Fact]
    public async Task PostureIsReportedAndASignedCommandRunsOnceAndIsAcked()
    {
        var clock = new Clock(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A lock command addressed to dev-9, valid for one hour from the clock's time, and signed
        // with the key the runner trusts.
        var blob = TestKit.Sign(key, new { v = 1, jti = "c1", kind = "lock", dev = "dev-9", iat = clock.Now.ToUnixTimeSeconds(), exp = clock.Now.AddHours(1).ToUnixTimeSeconds() });
        var calls = 0;
        // Only the very first request gets need. Every later reply is ok and carries c1, so the
        // command is offered again on the call that acks it.
        var handler = new StubHandler((_, _) => StubHandler.Json(++calls == 1
            ? """{"status":"need"}"""
            : $$"""{"status":"ok","restrictionsRev":7,"pollSeconds":60,"deviceId":"dev-9","commands":[{"id":"c1","kind":"lock","blob":"{{blob}}"}]}"""));
        var ran = new List<string>();
        var runner = new CommandRunner(new CommandVerifier([key], () => "dev-9", clock), new Executor(ran), wipeEnabled: false);
        string? deviceId = null;
        var reporter = new FleetPostureReporter(new PostureCollector(new Probe()), new FleetCheckInV2Client(handler, Url, ["collect_diagnostics.v1"]),
            clock, commands: runner, setDeviceId: id => deviceId = id);

        await reporter.ReportAsync("tok", "uid-1", "1.2.3"); // only picks the start time
        clock.Now += FleetPostureReporter.StartupJitter;
        await reporter.ReportAsync("tok", "uid-1", "1.2.3"); // hash, "need", full posture, command
        clock.Now += TimeSpan.FromMinutes(1);
        await reporter.ReportAsync("tok", "uid-1", "1.2.3"); // ack; the command comes again

        // Three bodies from three calls: none from the first call, two from the second (hash only,
        // then hash with data) and one from the third.
        var bodies = handler.Sent.Select(s => JsonNode.Parse(s.Body)!).ToList();
        Assert.Equal(3, bodies.Count);
        Assert.Null(bodies[0]["data"]);
        Assert.Equal((string?)bodies[0]["hash"], (string?)bodies[1]["hash"]);
        // Posture values are lowercase state names, and the null last-update time is left out. The
        // failing probe becomes an errors entry with its type name but not its message.
        Assert.Equal("""{"osVersion":"10.0","osBuild":"26100","diskEncryption":"on","tpm":"on","secureBoot":"on","firewall":"on","antivirusEnabled":"on","antivirusSignaturesCurrent":"off","screenLock":"unknown","automaticUpdates":"on","errors":["osEdition: UnauthorizedAccessException"]}""",
            bodies[1]["data"]!.ToJsonString());
        // The third request acks c1 with the executor's detail. ran holds a single lock even
        // though c1 arrived in two replies.
        Assert.Equal("""[{"id":"c1","done":true,"detail":"locked"}]""", bodies[2]["acks"]!.ToJsonString());
        Assert.Equal("collect_diagnostics.v1", (string?)bodies[0]["capabilities"]![0]);
        Assert.Equal(["lock"], ran);
        // setDeviceId receives the id from the ok reply. Requests carry the token as a bearer
        // header and the device uid in X-Device-Id.
        Assert.Equal("dev-9", deviceId);
        Assert.Equal(("Bearer tok", "uid-1"), (handler.Sent[0].Request.Headers.Authorization?.ToString(), handler.Sent[0].Request.Headers.GetValues("X-Device-Id").Single()));
    }

    [Theory]
    [InlineData(404, "", CheckInV2Outcome.NotSupported)]
    [InlineData(403, "", CheckInV2Outcome.Unauthorized)]
    [InlineData(422, "", CheckInV2Outcome.Rejected)]
    [InlineData(503, "", CheckInV2Outcome.Unreachable)]
    [InlineData(200, "[1]", CheckInV2Outcome.Unreachable)]
    [InlineData(204, "", CheckInV2Outcome.Success)]
    public async Task HttpAnswersMapToOutcomes(int status, string body, CheckInV2Outcome expected)
    {
        // A 404 maps to NotSupported. A 503, and a 200 whose body is a JSON array, both count as
        // unreachable. A 204 with an empty body is success.
        var client = new FleetCheckInV2Client(new StubHandler((_, _) => StubHandler.Json(body, (HttpStatusCode)status)), Url);

        var result = await client.CheckInAsync("tok", "uid-1", "1.2.3", new DevicePosture());

        Assert.Equal(expected, result.Outcome);
    }
}
