using System.Security.Cryptography;
using System.Text;

namespace TorviRo.Common.Security;

/// <summary>
/// What the store keeps of a recovery code: the salt, the round count and the digest.
///
/// The code itself is never stored — it is shown once and filed away by the parent.
/// </summary>
public sealed record RecoveryCodeHash
{
    /// <summary>A per-code random salt, so one code cracked tells the attacker nothing about another.</summary>
    public required byte[] Salt { get; init; }

    /// <summary>Carried with the hash, so the cost can move without invalidating codes already issued.</summary>
    public required int Rounds { get; init; }

    /// <summary>The derived key.</summary>
    public required byte[] Hash { get; init; }
}

/// <summary>
/// Turns a recovery code into something that can be stored and checked later —
/// PBKDF2-HMAC-SHA256, fresh salt, a round count stored alongside.
/// </summary>
public static class RecoveryCodeHasher
{
    /// <summary>
    /// The work factor.
    ///
    /// PBKDF2 is a poor way to stop an offline brute-force — nothing in it resists parallel hardware
    /// the way memory-hard KDFs do — but a code must be *checked*, so there is no honest way to make
    /// it expensive enough to matter. It does make each guess costly.
    /// </summary>
    public const int Rounds = 600_000;

    public const int SaltSizeBytes = 16;

    /// <summary>
    /// Equal to SHA-256's output size, so PBKDF2 computes a single block per derivation.
    /// </summary>
    public const int HashSizeBytes = 32;

    /// <summary>
    /// Hashes a code before it is stored.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown when the code is not one this process would have issued.</exception>
    public static RecoveryCodeHash Hash(string code)
        => Hash(code, RandomNumberGenerator.GetBytes(SaltSizeBytes), Rounds);

    /// <summary>
    /// Hashes with a chosen salt and rounds — internal so tests can pin both, and so a caller cannot
    /// wander into choosing its own salt for real code.
    /// </summary>
    internal static RecoveryCodeHash Hash(string code, byte[] salt, int rounds)
    {
        ArgumentNullException.ThrowIfNull(salt);
        // Rounds must be positive, matching Verify's refusal of a non-positive stored count.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rounds);

        // Only the normalised form is derived, so Verify must apply the same TryNormalize for a
        // match to be possible.
        if (!RecoveryCodeAlphabet.TryNormalize(code, out var normalized))
        {
            throw new ArgumentException("Not a recovery code.", nameof(code));
        }

        return new RecoveryCodeHash
        {
            Salt = salt,
            Rounds = rounds,
            Hash = Derive(normalized, salt, rounds),
        };
    }

    /// <summary>
    /// Whether a typed code matches a stored hash.
    ///
    /// The typed code is normalised the same way it was at generation, and the comparison is
    /// constant-time — both matter, since what is being checked is what a parent typed back in.
    /// </summary>
    public static bool Verify(string code, RecoveryCodeHash expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        // A hash that does not describe a real derivation cannot match anything — and rejecting it
        // here keeps a tampered row from quietly becoming an empty-key accept.
        if (expected.Rounds <= 0 || expected.Salt is null || expected.Hash is null)
        {
            return false;
        }

        // Typed input that does not normalise is a plain mismatch, not an exception, since it
        // comes straight from a parent.
        if (!RecoveryCodeAlphabet.TryNormalize(code, out var normalized))
        {
            return false;
        }

        // The stored salt and rounds are used, not the current constants, so codes hashed under an
        // older round count still verify after Rounds changes.
        var actual = Derive(normalized, expected.Salt, expected.Rounds);
        // FixedTimeEquals returns false when the lengths differ, so a stored digest of any other
        // length fails instead of throwing.
        return CryptographicOperations.FixedTimeEquals(actual, expected.Hash);
    }

    /// <summary>
    /// The derivation itself, over the normalised code — so hyphens and case at check time cannot
    /// produce a different key than the one that was stored.
    /// </summary>
    private static byte[] Derive(string normalizedCode, byte[] salt, int rounds)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(normalizedCode),
            salt,
            rounds,
            HashAlgorithmName.SHA256,
            HashSizeBytes);
}
