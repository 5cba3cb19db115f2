using System.Security.Cryptography;

namespace TorviRo.Common.Security;

/// <summary>
/// Produces recovery codes. This type has no reader and no matcher.
/// </summary>
public sealed class RecoveryCodeGenerator
{
    /// <summary>
    /// How many codes a set holds.
    /// </summary>
    public const int CodesPerSet = 5;

    /// <summary>
    /// <paramref name="random" /> is an injection seam for tests only; when it is
    /// <c>null</c>, every code comes from the CSPRNG.
    /// </summary>
    public RecoveryCodeGenerator(RandomNumberGenerator? random = null)
    {
        _random = random;
    }

    private readonly RandomNumberGenerator? _random;

    /// <summary>
    /// The codes. Every one is distinct, and the seed bytes are zeroed on the way
    /// out. Each code is paired with a new <see cref="Guid" />.
    /// </summary>
    public IReadOnlyList<GeneratedRecoveryCode> Generate()
    {
        List<GeneratedRecoveryCode> codes = new(CodesPerSet);
        // Ordinal, so duplicates are judged by exact characters with no culture rules.
        HashSet<string> seen = new(StringComparer.Ordinal);

        //
        // Stackalloc keeps the seed off the heap, so it can be zeroed before
        // returning.
        //
        Span<byte> seed = stackalloc byte[RecoveryCodeAlphabet.EncodedByteCount];

        // Duplicates are skipped and redrawn, so an injected generator must yield at least five
        // distinct encodings or this loop never ends.
        while (codes.Count < CodesPerSet)
        {
            // Each draw overwrites the same seed buffer, whichever source fills it.
            if (_random is null)
            {
                RandomNumberGenerator.Fill(seed);
            }
            else
            {
                _random.GetBytes(seed);
            }

            string value = RecoveryCodeAlphabet.Encode(seed);

            //
            // 40 bits is not a collision risk at 5 draws; the loop is the contract
            // instead — five codes are not identical to one another, whatever the
            // generator does.
            //
            if (seen.Add(value))
            {
                // The Guid is created only for accepted codes, so a dropped duplicate uses up no
                // identity.
                codes.Add(new GeneratedRecoveryCode(Guid.NewGuid(), value));
            }
        }

        //
        // Wiped on the way out regardless of whether the set is kept or discarded.
        //
        CryptographicOperations.ZeroMemory(seed);

        return codes;
    }
}

/// <summary>
/// One shown code and the identity it is recorded under. <see cref="ToString" />
/// does not print the code.
/// </summary>
public sealed record GeneratedRecoveryCode(Guid Id, string Code)
{
    /// <summary>
    /// Masks the code, so logging or interpolating a record does not print it.
    /// </summary>
    public override string ToString() => $"GeneratedRecoveryCode {{ Id = {Id}, Code = *** }}";
}
