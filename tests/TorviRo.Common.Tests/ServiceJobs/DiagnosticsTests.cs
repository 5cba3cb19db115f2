/*
 * Walks a diagnostics request through three stages: acceptance by the coordinator, collection with
 * redaction, and chunked upload against a stubbed store. It also checks how the coordinator
 * settles competing requests and keeps acks until they are marked delivered. Coordinator state
 * lives in a JSON file under a temp path, so a second coordinator on the same path sees the first
 * one's jobs; this is how resuming after a restart is tested. The uploader gets a fixed-seed
 * Random and a delay callback that records waits instead of sleeping.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using TorviRo.Common.Commands;
using TorviRo.Common.Diagnostics;

namespace TorviRo.Common.Tests.ServiceJobs;

public class DiagnosticsTests
{
    static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    const string Url = "https://api.test/api/device/diagnostics/";
    const string Ticket = "ticket-0123456789abcdef";

    /// <summary>
    /// The upload URL is the shared base plus the id. The last argument, T0 plus the given minutes,
    /// decides which of two requests counts as newer in the supersede test.
    /// </summary>
    static DiagnosticsRequest Request(string id, int minutes = 30) =>
        new(id, "basic", 1, Ticket, 1 << 20, Url + id, "dev-9", T0.AddMinutes(minutes));

    // The upload store: parts commit at the offset they were sent to.
    static HttpResponseMessage Store(HttpRequestMessage r, Func<HttpResponseMessage> status) => r.RequestUri!.Segments[^1] switch
    {
        "session" => StubHandler.Json("""{"uploadToken":"up-1","maxBytes":1048576,"chunkSize":32}"""),
        "status" => status(),
        "parts" => StubHandler.Json($$"""{"offset":{{long.Parse(r.RequestUri.Query[8..]) + r.Content!.Headers.ContentLength}}}"""),
        _ => StubHandler.Json("{}"),
    };

    /// <summary>
    /// The delay callback records each wait and returns at once, so backoff is seen without real
    /// sleeping. Random(1) keeps any jitter repeatable.
    /// </summary>
    static DiagnosticsUploader Uploader(StubHandler handler, DiagnosticsCoordinator coordinator, List<TimeSpan>? waits = null) =>
        new(new DiagnosticsUploadClient(handler), coordinator, new Clock(T0), new Random(1), (d, _) => { waits?.Add(d); return Task.CompletedTask; });

    [Fact]
    public async Task ASignedRequestIsCollectedRedactedAndUploaded()
    {
        var clock = new Clock(T0);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var coordinator = new DiagnosticsCoordinator(new JsonFileDiagnosticsStateStore(TestKit.TempPath()), clock);
        var runner = new CommandRunner(new CommandVerifier([key], () => "dev-9", clock), new Executor([]), false, coordinator);
        // These claims carry the diagnostics fields on top of the command fields. Only the id and
        // the upload URL differ between the two commands.
        object Claims(string id, string url) => new { v = 1, jti = id, kind = "collect_diagnostics", dev = "dev-9", iat = T0.ToUnixTimeSeconds(),
            exp = T0.AddMinutes(30).ToUnixTimeSeconds(), schemaVersion = 1, scope = "basic", ticket = Ticket, maxBytes = 1 << 20, uploadUrl = url };

        // d1 gets no immediate ack because its outcome comes later through the coordinator. d2 is
        // refused, and its only difference is an upload URL on another host.
        var acks = runner.Run([
            new IncomingCommand("d1", "collect_diagnostics", TestKit.Sign(key, Claims("d1", Url + "d1"))),
            new IncomingCommand("d2", "collect_diagnostics", TestKit.Sign(key, Claims("d2", "https://elsewhere.test/x"))),
        ]);
        Assert.Equal([new CommandAck("d2", false, "rejected_bad_claims")], acks);

        // One section returns data and sets the app version in the summary; the other throws. The
        // collector records the throwing section as error instead of failing. The crashes entry,
        // for which no source is given, reads unsupported.
        var collector = new DiagnosticsCollector([
            new("identity", _ => Task.FromResult<DiagnosticsSection?>(new(
                new JsonObject { ["profile"] = @"C:\Users\alice\AppData", ["mail"] = "alice@mail.test", ["device"] = "dev-9", ["authToken"] = "abc", ["ip"] = "10.1.2.3" },
                f => f.AppVersion = "1.2.3"))),
            new("network", _ => throw new IOException()),
        ], new DiagnosticsRedactor(), clock, trustedValues: new HashSet<string> { "dev-9" });
        var collection = await collector.CollectAsync();

        // Redaction replaces the user folder name inside the path, the mail address, the token
        // value and the IP. It keeps dev-9 because that value is listed as trusted.
        Assert.Equal("""{"profile":"C:\\Users\\[redacted]\\AppData","mail":"[redacted]","device":"dev-9","authToken":"[redacted]","ip":"[redacted]"}""",
            collection.Sections["identity"].ToJsonString());
        Assert.Equal(("1.2.3", "ok", "error", "unsupported"), ((string?)collection.Summary["app"]!["version"], (string?)collection.Summary["sections"]!["identity"],
            (string?)collection.Summary["sections"]!["network"], (string?)collection.Summary["sections"]!["crashes"]));

        // The bundle is just the identity section. Its hex SHA-256 is stored on the job before
        // upload, and the final request must carry it.
        var bundle = Encoding.UTF8.GetBytes(collection.Sections["identity"].ToJsonString());
        var sha = Convert.ToHexStringLower(SHA256.HashData(bundle));
        coordinator.Update("d1", j => { j.BundleSha256 = sha; j.SummaryJson = collection.Summary.ToJsonString(); });
        // Status reports offset 0, so the upload sends every part: session, status, one PUT per 32
        // byte chunk, then complete.
        var handler = new StubHandler((r, _) => Store(r, () => StubHandler.Json("""{"offset":0}""")));
        var result = await Uploader(handler, coordinator).UploadAsync("d1", bundle, default);
        coordinator.Finish("d1", result!.Done, "uploaded");

        Assert.Equal(new UploadResult(true), result);
        // (length + 31) / 32 is length divided by the chunk size, rounded up; for example, a 70
        // byte bundle needs 3 PUTs.
        Assert.Equal((bundle.Length + 31) / 32, handler.Sent.Count(s => s.Request.Method == HttpMethod.Put));
        // The first request authenticates with the command's ticket, and the last uses the upload
        // token that the session returned.
        Assert.Equal(("Bearer " + Ticket, "Bearer up-1"), (handler.Sent[0].Request.Headers.Authorization?.ToString(), handler.Sent[^1].Request.Headers.Authorization?.ToString()));
        Assert.Equal(sha, (string?)JsonNode.Parse(handler.Sent[^1].Body)!["sha256"]);
        Assert.Equal([new CommandAck("d1", true, "uploaded")], coordinator.UndeliveredAcks());
    }

    [Fact]
    public void ANewerRequestSupersedesAndARepeatReplaysItsOutcome()
    {
        var coordinator = new DiagnosticsCoordinator(new JsonFileDiagnosticsStateStore(TestKit.TempPath()), new Clock(T0));

        // a is accepted, then b takes its place because b's time is later. c is earlier than b, so
        // it is refused at once as superseded. Repeating b is accepted again, and repeating a
        // replays its superseded ack.
        Assert.Null(coordinator.Accept(Request("a", 30)));
        Assert.Null(coordinator.Accept(Request("b", 40)));
        Assert.Equal(new CommandAck("c", false, "superseded"), coordinator.Accept(Request("c", 35)));
        Assert.Null(coordinator.Accept(Request("b", 40)));
        Assert.Equal(new CommandAck("a", false, "superseded"), coordinator.Accept(Request("a", 30)));
        coordinator.Finish("a", true, "late");
        coordinator.Finish("b", true, "uploaded");
        // a and c are marked delivered, so only b's uploaded ack is left among the undelivered
        // acks.
        coordinator.MarkDelivered(["a", "c"]);

        Assert.Equal([new CommandAck("b", true, "uploaded")], coordinator.UndeliveredAcks());
    }

    [Fact]
    public async Task AnUploadResumesFromTheServersOffsetAfterARestart()
    {
        var path = TestKit.TempPath();
        // The first coordinator stores a job with a live upload token and chunk size 4. The second
        // coordinator, built on the same file, plays the process after a restart and must find
        // that job.
        var before = new DiagnosticsCoordinator(new JsonFileDiagnosticsStateStore(path), new Clock(T0));
        before.Accept(Request("r1"));
        before.Update("r1", j => { j.UploadToken = "up-1"; j.UploadTokenExpiresUtc = T0.AddHours(1); j.ChunkSize = 4; j.BundleSha256 = "00"; j.SummaryJson = "{}"; });
        var coordinator = new DiagnosticsCoordinator(new JsonFileDiagnosticsStateStore(path), new Clock(T0));
        var busy = true;
        // The first status call answers 503 with a Retry-After of 7 s. The second says the store
        // already holds 6 bytes.
        var handler = new StubHandler((r, _) => Store(r, () =>
        {
            if (!busy) return StubHandler.Json("""{"offset":6}""");
            busy = false;
            var reply = StubHandler.Json("{}", HttpStatusCode.ServiceUnavailable);
            reply.Headers.RetryAfter = new(TimeSpan.FromSeconds(7));
            return reply;
        }));
        var waits = new List<TimeSpan>();

        // The bundle is 10 bytes with chunk size 4 and the server at offset 6, so one PUT of the
        // last 4 bytes finishes it. The stored token means no new session is opened, and the only
        // wait is the server's 7 s.
        var result = await Uploader(handler, coordinator, waits).UploadAsync("r1", new byte[10], default);

        Assert.Equal(new UploadResult(true), result);
        Assert.Equal([TimeSpan.FromSeconds(7)], waits);
        Assert.Equal(["status", "status", "parts", "complete"], handler.Sent.Select(s => s.Request.RequestUri!.Segments[^1]));
        Assert.Equal("?offset=6", handler.Sent[2].Request.RequestUri!.Query);
    }

    [Theory]
    [InlineData(410, "ALREADY_UPLOADED", true, null)]
    [InlineData(410, "EXPIRED", false, "expired")]
    [InlineData(403, "DISABLED", false, "disabled")]
    [InlineData(429, "ORG_QUOTA", false, "org_quota")]
    [InlineData(401, "", false, "unauthorized")]
    [InlineData(413, "", false, "too_large")]
    public async Task FinalServerAnswersEndTheUpload(int status, string code, bool done, string? detail)
    {
        // Every call gets the same status and code, so the upload ends on whichever call comes
        // first. 410 ALREADY_UPLOADED counts as done with no detail; every other pair ends undone
        // with a short detail.
        var coordinator = new DiagnosticsCoordinator(new JsonFileDiagnosticsStateStore(TestKit.TempPath()), new Clock(T0));
        coordinator.Accept(Request("r1"));
        var handler = new StubHandler((_, _) => StubHandler.Json($$"""{"code":"{{code}}"}""", (HttpStatusCode)status));

        Assert.Equal(new UploadResult(done, detail), await Uploader(handler, coordinator).UploadAsync("r1", new byte[10], default));
    }
}
