/*
 * Pins down small rules that can be checked without setup: delays for the polling schedule, PIN
 * hashing and verification, domain normalisation and DNS length limits, the encoding of website
 * limit targets, and the mapping from the last sync cycle to an account badge. Randomness comes in
 * through a Random subclass that returns a fixed value, so jittered delays can be compared
 * exactly. Each test calls static members directly, so no test depends on another's state or on
 * the order they run in.
 */
using TorviRo.Common.Security;
using TorviRo.Common.Sync;
using TorviRo.Common.TimeLimits;
using TorviRo.Common.WebsiteBlocking;

namespace TorviRo.Common.Tests;

public sealed class RulesTests
{
    [Fact]
    public void Polling_backs_off_doubling_from_the_base_interval_up_to_an_hour_with_jitter()
    {
        var half = new FixedRandom(0.5); // 30 s of jitter
        var jitter = TimeSpan.FromSeconds(30);

        // Attempt 1 gives the 5 minute base and attempt 3 gives 20 minutes, so the delay doubles
        // per attempt after the first (5, 10, 20). Attempt 50 would overflow any plain doubling,
        // yet the result stays at the one hour cap.
        Assert.Equal(TimeSpan.FromMinutes(5) + jitter, PrivafenIdPollingSchedule.NextBackoff(1, half));
        Assert.Equal(TimeSpan.FromMinutes(20) + jitter, PrivafenIdPollingSchedule.NextBackoff(3, half));
        Assert.Equal(TimeSpan.FromHours(1) + jitter, PrivafenIdPollingSchedule.NextBackoff(50, half));
    }

    [Fact]
    public void Polling_retry_follows_the_server_up_to_the_cap()
    {
        // With zero jitter the retry delays are exact. A 90 s server hint is used as given, and a
        // 3 hour hint is cut to the one hour cap. A zero or missing hint falls back to 10 minutes
        // for attempt 2, which matches the doubled base for that attempt.
        var random = new FixedRandom(0);
        Assert.Equal(TimeSpan.FromSeconds(90), PrivafenIdPollingSchedule.NextRetry(4, TimeSpan.FromSeconds(90), random));
        Assert.Equal(TimeSpan.FromHours(1), PrivafenIdPollingSchedule.NextRetry(1, TimeSpan.FromHours(3), random));
        Assert.Equal(TimeSpan.FromMinutes(10), PrivafenIdPollingSchedule.NextRetry(2, TimeSpan.Zero, random));
        Assert.Equal(TimeSpan.FromMinutes(10), PrivafenIdPollingSchedule.NextRetry(2, null, random));
    }

    [Fact]
    public void Pin_is_hashed_for_the_config_and_checked_back()
    {
        var hash = PinHasher.Hash("4821");

        // A hash record keeps its round count, a 16 byte salt and a 32 byte digest. Verify must
        // reject a wrong PIN, an empty PIN, a null record and a record whose round count was set
        // to 0. Hashing an empty PIN throws rather than producing a record.
        Assert.Equal((PinHasher.Rounds, 16, 32), (hash.Rounds, hash.Salt.Length, hash.Hash.Length));
        Assert.True(PinHasher.Verify("4821", hash));
        Assert.False(PinHasher.Verify("4822", hash));
        Assert.False(PinHasher.Verify("", hash));
        Assert.False(PinHasher.Verify("4821", null));
        Assert.False(PinHasher.Verify("4821", hash with { Rounds = 0 }));
        Assert.ThrowsAny<ArgumentException>(() => PinHasher.Hash(""));
    }

    /// <summary>
    /// Each case checks that exactly one of NormalizedDomain and ErrorMessage is set. Accepted
    /// input is lowercased and trimmed, with scheme, path, port and a trailing dot removed.
    /// Single-label names, a leading hyphen and IPv4 addresses are refused.
    /// </summary>
    [Theory]
    [InlineData("https://YouTube.com/watch?v=1", "youtube.com")]
    [InlineData("  m.example.co.uk:8080. ", "m.example.co.uk")]
    [InlineData(null, null)]
    [InlineData("localhost", null)]
    [InlineData("-bad.com", null)]
    [InlineData("192.168.0.1", null)]
    public void Domain_validator_normalises_what_a_parent_types(string? input, string? normalized)
    {
        var result = DomainValidator.Validate(input);

        Assert.Equal(normalized, result.NormalizedDomain);
        Assert.Equal(normalized is not null, result.IsValid);
        Assert.Equal(normalized is null, result.ErrorMessage is not null);
    }

    [Fact]
    public void Domain_validator_enforces_dns_lengths()
    {
        // A single DNS label may hold at most 63 characters, so 64 fails. The joined name is five
        // 60-character labels plus four dots, 304 characters, which is past the 253 character
        // limit for a whole name.
        Assert.True(DomainValidator.Validate(new string('a', 63) + ".com").IsValid);
        Assert.False(DomainValidator.Validate(new string('a', 64) + ".com").IsValid);
        Assert.False(DomainValidator.Validate(string.Join('.', Enumerable.Repeat(new string('a', 60), 5))).IsValid);
    }

    [Fact]
    public void Website_limit_target_round_trips_and_never_decodes_an_exe_or_category()
    {
        // Encoding trims and lowercases the host and adds the web: prefix. Decoding returns null
        // for anything without that prefix or with nothing after it, so an executable name is
        // never read as a site. Blank input throws on encode.
        var target = WebsiteLimitTarget.Encode(" YouTube.com ");

        Assert.Equal("web:youtube.com", target);
        Assert.Equal("youtube.com", WebsiteLimitTarget.TryDecode(target));
        Assert.Null(WebsiteLimitTarget.TryDecode("chrome.exe"));
        Assert.Null(WebsiteLimitTarget.TryDecode("web:"));
        Assert.Null(WebsiteLimitTarget.TryDecode(null));
        Assert.ThrowsAny<ArgumentException>(() => WebsiteLimitTarget.Encode(" "));
    }

    /// <summary>
    /// The badge stays SignedIn when the last cycle did not fail, whatever outcome name is passed.
    /// On failure each outcome maps to its own status: Unreachable shows as Offline and
    /// DeviceNotFound as Unbound.
    /// </summary>
    [Theory]
    [InlineData(false, "Unreachable", SyncAccountStatus.SignedIn)]
    [InlineData(true, nameof(PrivafenIdSyncCycleOutcome.Unreachable), SyncAccountStatus.Offline)]
    [InlineData(true, nameof(PrivafenIdSyncCycleOutcome.DeviceNotFound), SyncAccountStatus.Unbound)]
    [InlineData(true, nameof(PrivafenIdSyncCycleOutcome.SupervisionRevoked), SyncAccountStatus.SupervisionRevoked)]
    [InlineData(true, nameof(PrivafenIdSyncCycleOutcome.ServerError), SyncAccountStatus.Error)]
    public void Sync_badge_follows_the_last_cycle(bool failed, string? outcome, SyncAccountStatus expected)
        => Assert.Equal(expected, PrivafenIdSyncStateMapper.DeriveStatus(failed, outcome, null));

    /// <summary>
    /// Returns the same value from every NextDouble call so jitter is deterministic; the other
    /// Random members keep their base behaviour.
    /// </summary>
    private sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }
}
