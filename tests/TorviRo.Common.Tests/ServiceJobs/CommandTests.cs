/*
 * Exercises signed remote commands from three sides. The verifier checks a blob against the
 * trusted keys, the device id, the clock and the ids it has already seen. The runner matches each
 * incoming command with its verified claims before executing it. The parser reads pushed payloads.
 * Blobs come from TestKit.Sign and time comes from a settable Clock, so expiry is tested by moving
 * Now.
 */
using System.Security.Cryptography;
using TorviRo.Common.Commands;

namespace TorviRo.Common.Tests.ServiceJobs;

public class CommandTests
{
    static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The jti is the id the verifier tracks for replays, and exp is iat plus the given minutes. So
    /// minutes: 0 builds a command that is already expired at T0.
    /// </summary>
    static object Claims(string jti, string kind = "lock", string dev = "dev-9", int minutes = 5) =>
        new { v = 1, jti, kind, dev, iat = T0.ToUnixTimeSeconds(), exp = T0.AddMinutes(minutes).ToUnixTimeSeconds() };

    [Fact]
    public void VerifierRefusesReplayedExpiredForgedAndForeignCommands()
    {
        var clock = new Clock(T0);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verifier = new CommandVerifier([key], () => "dev-9", clock);
        // Verify reports its reason through an out parameter, and this local wraps that so each
        // assertion is a single call. The verifier remembers the jtis it has accepted, so the
        // order of the calls below matters.
        string Reason(string blob) { verifier.Verify(blob, out var why); return why; }
        var blob = TestKit.Sign(key, Claims("a"));

        Assert.Equal("ok", Reason(blob));
        Assert.Equal("replayed", Reason(blob));
        Assert.Equal("expired", Reason(TestKit.Sign(key, Claims("b", minutes: 0))));
        Assert.Equal("bad signature", Reason(TestKit.Sign(other, Claims("c"))));
        Assert.Equal("wrong device", Reason(TestKit.Sign(key, Claims("d", dev: "dev-8"))));
        Assert.Equal("unknown kind", Reason(TestKit.Sign(key, Claims("e", kind: "format"))));
        // At exactly T0 plus 5 minutes the first blob reaches its exp. It now reports expired
        // rather than replayed, so expiry is checked before the replay record.
        clock.Now += TimeSpan.FromMinutes(5);
        Assert.Equal("expired", Reason(blob));
    }

    [Fact]
    public void RunnerRejectsAnotherCommandsSignatureAndWipeWhenDisabled()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ran = new List<string>();
        var runner = new CommandRunner(new CommandVerifier([key], () => "dev-9", new Clock(T0)), new Executor(ran), wipeEnabled: false);

        // The lock blob is signed with jti a but arrives as id x, so the ids must match. Wipe is
        // refused by configuration even though its signature is valid. With only the basic claims,
        // collect_diagnostics gets unsupported_schema.
        var acks = runner.Run([
            new IncomingCommand("x", "lock", TestKit.Sign(key, Claims("a"))),
            new IncomingCommand("w", "wipe", TestKit.Sign(key, Claims("w", kind: "wipe"))),
            new IncomingCommand("d", "collect_diagnostics", TestKit.Sign(key, Claims("d", kind: "collect_diagnostics"))),
        ]);

        Assert.Equal([
            new CommandAck("x", false, "rejected: id mismatch"),
            new CommandAck("w", false, "wipe is disabled on this agent"),
            new CommandAck("d", false, "unsupported_schema"),
        ], acks);
        // IsRejection is true for the id mismatch and the schema failure but false for the
        // disabled wipe. Nothing reaches the executor in any of the three cases.
        Assert.Equal([true, false, true], acks.Select(CommandRunner.IsRejection));
        Assert.Empty(ran);
    }

    [Fact]
    public void PushedPayloadParsesOnlyCompleteCommands()
    {
        // TryParse returns a command only when id, kind and blob are all strings; a numeric blob
        // or a lone surrogate escape yields null. Subject returns null when the device id contains
        // a wildcard.
        Assert.Equal(new IncomingCommand("c1", "lock", "b"), PushedCommand.TryParse("""{"id":"c1","kind":"lock","blob":"b"}"""u8));
        Assert.Null(PushedCommand.TryParse("""{"id":"c1","kind":"lock","blob":7}"""u8));
        Assert.Null(PushedCommand.TryParse("""{"id":"c1","kind":"lock","blob":"\ud800"}"""u8));
        Assert.Null(PushedCommand.Subject("prod", "dev.*"));
    }
}
