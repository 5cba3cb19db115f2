using System.Security.Cryptography;
using System.Text;

namespace TorviRo.Common.Security;

/// <summary>What the config keeps of the parent PIN: the salt, the round count and the digest.</summary>
public sealed record PinHash
{
    public required byte[] Salt { get; init; }

    public required int Rounds { get; init; }

    public required byte[] Hash { get; init; }
}

/// <summary>
/// Turns the parent PIN into the config's "pin" section and checks a typed PIN against it:
/// PBKDF2-HMAC-SHA256, fresh salt, the round count stored alongside.
/// </summary>
public static class PinHasher
{
    public const int Rounds = 600_000;

    public const int SaltSizeBytes = 16;

    public const int HashSizeBytes = 32;

    public static PinHash Hash(string pin)
    {
        ArgumentException.ThrowIfNullOrEmpty(pin);
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        return new PinHash { Salt = salt, Rounds = Rounds, Hash = Derive(pin, salt, Rounds) };
    }

    /// <summary>Whether a typed PIN matches a stored hash; a malformed hash matches nothing.</summary>
    public static bool Verify(string? pin, PinHash? expected)
    {
        if (string.IsNullOrEmpty(pin) || expected is null || expected.Rounds <= 0
            || expected.Salt is null || expected.Hash is null)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(Derive(pin, expected.Salt, expected.Rounds), expected.Hash);
    }

    private static byte[] Derive(string pin, byte[] salt, int rounds)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, rounds, HashAlgorithmName.SHA256, HashSizeBytes);
}

/// <summary>The answer to one PIN attempt: success, or how many tries remain or how long the lockout lasts.</summary>
public sealed record PinUnlockResult
{
    public required bool Success { get; init; }

    public int? RemainingAttempts { get; init; }

    public TimeSpan? LockoutRemaining { get; init; }
}

/// <summary>How many wrong PINs are allowed before a lockout, and how long it lasts.</summary>
public sealed record PinSessionOptions
{
    public int MaxFailedAttempts { get; init; } = 5;

    public TimeSpan LockoutDuration { get; init; } = TimeSpan.FromMinutes(5);
}
