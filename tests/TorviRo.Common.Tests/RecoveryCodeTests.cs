/*
 * Tests recovery codes from start to end. It covers the character alphabet, generating a set of
 * five codes, salted hashing, and a signed file store that moves each set from pending to active
 * and marks a code as used once. It also checks the device reference derived from a record id. The
 * tests use an HMAC signer over a fixed key and a random source that repeats each draw.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using TorviRo.Common.Configuration;
using TorviRo.Common.Security;

namespace TorviRo.Common.Tests;

public sealed class RecoveryCodeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torviro-rc-").FullName;
    private string FilePath => Path.Combine(_dir, "codes.dat");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Alphabet_encodes_reads_back_and_formats()
    {
        // Five bytes encode to eight characters, and four bytes are refused.
        Assert.Equal("01234567", RecoveryCodeAlphabet.Encode([0x00, 0x44, 0x32, 0x14, 0xC7]));
        Assert.Throws<ArgumentException>(() => RecoveryCodeAlphabet.Encode([1, 2, 3, 4]));

        Assert.Equal("AB1100", RecoveryCodeAlphabet.Normalize("ab-il o o"));
        Assert.True(RecoveryCodeAlphabet.TryNormalize("abcd-efil", out var code));
        Assert.Equal("ABCDEF11", code);
        // U is not in the alphabet, and a valid code needs exactly eight characters.
        Assert.False(RecoveryCodeAlphabet.TryNormalize("ABCD-EFGU", out _));
        Assert.False(RecoveryCodeAlphabet.TryNormalize("ABCDEFG", out _));
        Assert.False(RecoveryCodeAlphabet.TryNormalize(null, out _));

        // Format normalizes the code first, then puts a hyphen after the fourth character.
        Assert.Equal("ABCD-EF11", RecoveryCodeAlphabet.Format("abcdefil"));
        Assert.Throws<ArgumentException>(() => RecoveryCodeAlphabet.Format("nope"));
    }

    [Fact]
    public void Generator_gives_five_distinct_codes_even_from_a_repeating_source()
    {
        // The source gives the same bytes for each pair of fills, yet the generator still returns
        // five different codes and ids.
        var codes = new RecoveryCodeGenerator(new RepeatingRandom()).Generate();

        Assert.Equal(RecoveryCodeGenerator.CodesPerSet, codes.Count);
        Assert.Equal(5, codes.Select(c => c.Code).Distinct().Count());
        Assert.Equal(5, codes.Select(c => c.Id).Distinct().Count());
        Assert.All(codes, c => Assert.True(RecoveryCodeAlphabet.IsValid(c.Code)));
        // The record's text form does not reveal the code itself.
        Assert.DoesNotContain(codes[0].Code, codes[0].ToString());
    }

    [Fact]
    public void Shown_code_is_hashed_stored_pending_confirmed_and_burnt()
    {
        var shown = new RecoveryCodeGenerator().Generate()[0];
        var store = new RecoveryCodeStore(FilePath, new HmacSigner());
        Assert.Equal(RecoveryCodeLoadStatus.Missing, store.Load().Status);

        // Only the id and salted hash are stored, under device "dev" and set version 1, and the
        // new set starts out pending.
        store.SavePendingSet("dev", 1, [new HashedRecoveryCode(shown.Id, RecoveryCodeHasher.Hash(shown.Code))], Now);
        var entry = Assert.Single(store.Load().Document!.Codes);
        Assert.Equal(RecoveryCodeState.Pending, entry.State);

        // The parent types it back, as shown, in lower case.
        Assert.True(RecoveryCodeHasher.Verify(RecoveryCodeAlphabet.Format(shown.Code).ToLowerInvariant(), entry.ToHash()));
        Assert.True(store.PromotePending(1, Now));
        var document = store.Load().Document!;
        // After promotion, set 1 is the shown set, nothing is pending, and one active code is
        // unused.
        Assert.Equal((1, null, 1), (document.ShownSetVersion, document.PendingSetVersion, document.UnusedActiveCount));

        Assert.True(store.TryMarkUsed(shown.Id, Now));
        // A code can be burnt only once, and a second attempt returns false.
        Assert.False(store.TryMarkUsed(shown.Id, Now));
        Assert.Equal(0, store.Load().Document!.UnusedActiveCount);
    }

    [Fact]
    public void Hasher_rejects_wrong_code_broken_hash_and_non_code()
    {
        var hash = RecoveryCodeHasher.Hash("ABCD-EFGH");

        Assert.False(RecoveryCodeHasher.Verify("ABCDEFGJ", hash));
        // A hash record with zero rounds never verifies, and text that is not a code gives false
        // instead of throwing.
        Assert.False(RecoveryCodeHasher.Verify("ABCDEFGH", hash with { Rounds = 0 }));
        Assert.False(RecoveryCodeHasher.Verify("not a code", hash));
        // Hash, unlike Verify, throws on a string outside the alphabet.
        Assert.Throws<ArgumentException>(() => RecoveryCodeHasher.Hash("ABCDEFGU"));
    }

    [Fact]
    public void Store_keeps_versions_climbing_and_drops_unconfirmed_sets()
    {
        var store = new RecoveryCodeStore(FilePath, new HmacSigner());
        Assert.Throws<ArgumentException>(() => store.SavePendingSet("dev", 1, [], Now));
        // A set must hold one to five codes.
        Assert.Throws<ArgumentException>(() => store.SavePendingSet("dev", 1, Codes(6), Now));

        store.SavePendingSet("dev", 1, Codes(2), Now);
        // Only the pending version can be promoted, though promoting the already active version
        // again still succeeds.
        Assert.False(store.PromotePending(2, Now));
        Assert.True(store.PromotePending(1, Now));
        Assert.True(store.PromotePending(1, Now)); // a late confirmation of the same set
        // A new set version must be higher than the one already stored.
        Assert.Throws<ArgumentOutOfRangeException>(() => store.SavePendingSet("dev", 1, Codes(1), Now));

        store.SavePendingSet("dev", 2, Codes(3), Now);
        // Set 3 replaces the unconfirmed set 2, so set 1's two codes stay active and only set 3's
        // one code is pending.
        store.SavePendingSet("dev", 3, Codes(1), Now); // regenerated before confirming
        var document = store.Load().Document!;
        Assert.Equal(2, document.Codes.Count(c => c.State == RecoveryCodeState.Active));
        Assert.Single(document.Codes, c => c.State == RecoveryCodeState.Pending);

        // A different device reference causes the whole file to be replaced, leaving only the new
        // code.
        store.SavePendingSet("other", 1, Codes(1), Now); // another device's file is replaced
        document = store.Load().Document!;
        Assert.Equal(("other", 1), (document.DeviceRef, document.Codes.Count));
    }

    [Fact]
    public void Store_reads_an_edited_or_garbled_file_as_invalid()
    {
        var store = new RecoveryCodeStore(FilePath, new HmacSigner());
        var codes = Codes(1);
        store.SavePendingSet("dev", 1, codes, Now);
        store.PromotePending(1, Now);
        store.TryMarkUsed(codes[0].Id, Now);

        // Clearing UsedAtUtc by hand to let the code back in.
        var envelope = JsonNode.Parse(File.ReadAllText(FilePath))!;
        // The file is a JSON envelope whose Payload field holds the document as base64 UTF-8.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["Payload"]!));
        var edited = System.Text.RegularExpressions.Regex.Replace(payload, "\"usedAtUtc\":\"[^\"]+\"", "\"usedAtUtc\":null");
        // This checks that the edit really changed the payload, so the Invalid result below comes
        // from the broken signature.
        Assert.NotEqual(payload, edited);
        envelope["Payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(edited));
        File.WriteAllText(FilePath, envelope.ToJsonString());

        Assert.Equal(RecoveryCodeLoadStatus.Invalid, store.Load().Status);
        // A file that fails to load refuses to mark any code as used.
        Assert.False(store.TryMarkUsed(codes[0].Id, Now));

        File.WriteAllText(FilePath, "{ not json");
        Assert.Equal(RecoveryCodeLoadStatus.Invalid, store.Load().Status);
    }

    [Fact]
    public void Device_reference_is_the_same_on_every_client()
    {
        // SHA-256("device-1"), first 40 bits, in the Crockford alphabet (worked out independently).
        Assert.Equal("KG-0CG4-VT9E", DeviceReference.FromDeviceRecordId("device-1"));
        Assert.NotEqual(DeviceReference.FromDeviceRecordId("device-1"), DeviceReference.FromDeviceRecordId("device-2"));
        // An empty record id throws ArgumentException or a subtype.
        Assert.ThrowsAny<ArgumentException>(() => DeviceReference.FromDeviceRecordId(""));
    }

    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// These entries hold placeholder hashes with different salts, and the store accepts them as
    /// given.
    /// </summary>
    private static HashedRecoveryCode[] Codes(int count) => Enumerable.Range(0, count)
        .Select(i => new HashedRecoveryCode(Guid.NewGuid(), new RecoveryCodeHash { Salt = [(byte)i], Rounds = 1, Hash = [1, 2] }))
        .ToArray();

    /// <summary>
    /// Sign computes HMAC-SHA256 over the payload with a fixed key, and Validate recomputes it and
    /// compares it in constant time.
    /// </summary>
    private sealed class HmacSigner : IConfigSigner
    {
        private static readonly byte[] Key = "test key"u8.ToArray();

        public byte[] Sign(byte[] payload) => HMACSHA256.HashData(Key, payload);

        public bool Validate(byte[] payload, byte[] signature) => CryptographicOperations.FixedTimeEquals(Sign(payload), signature);
    }

    /// <summary>Hands out every draw twice.</summary>
    private sealed class RepeatingRandom : RandomNumberGenerator
    {
        private int _draws;

        /// <summary>
        /// Each fill fills the whole buffer with the fill count halved, so the first two fills give
        /// all zero bytes, the next two all ones, and so on.
        /// </summary>
        public override void GetBytes(byte[] data) => Array.Fill(data, (byte)(_draws++ / 2));
    }
}
