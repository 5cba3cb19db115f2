using System.Diagnostics.CodeAnalysis;

namespace TorviRo.Common.Security;

/// <summary>
/// The single rule for turning whatever a user actually submits — typed, read off a
/// wall by a phone's camera, autocorrected, pasted into a log file — into the form a
/// recovery code exists in.
/// </summary>
public static class RecoveryCodeAlphabet
{
    /// <summary>
    /// The Crockford base-32 digits, in canonical (value) order.
    /// <c>I L O U</c> are absent from it on purpose; <c>I L O</c> are read back to
    /// digits, <c>U</c> is rejected.
    /// </summary>
    public const string Symbols = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>How many characters a normalized code has.</summary>
    public const int CodeLength = 8;

    /// <summary>8 characters of 5 bits is 40 bits of entropy, encoded in 5 bytes.</summary>
    public const int EncodedByteCount = 5;

    /// <summary>
    /// Folds ASCII lower case to upper case, drops spaces and hyphens, and reads
    /// <c>I</c>, <c>L</c> and <c>O</c> back to their digits. The result is not
    /// validated.
    /// </summary>
    public static string Normalize(string input)
    {
        ArgumentNullException.ThrowIfNull(input);

        return string.Create(
            CountKept(input),
            input,
            (buffer, source) =>
            {
                int filled = 0;
                foreach (char c in source)
                {
                    //
                    // Spaces and hyphens carry no information: they are how a code is
                    // grouped when it is read out, never how it is stored.
                    //
                    if (c is ' ' or '-')
                    {
                        continue;
                    }
                    buffer[filled++] = MapAlias(char.IsAsciiLetterLower(c) ? char.ToUpperInvariant(c) : c);
                }
            });
    }

    /// <summary>
    /// One predicate, one reader. The input is normalized as by
    /// <see cref="Normalize" />. The result is the canonical 8-character string, or
    /// <see langword="false" /> on anything else.
    /// </summary>
    public static bool TryNormalize(string? input, [NotNullWhen(true)] out string? code)
    {
        code = null;
        if (input is null)
        {
            return false;
        }

        string normalized = Normalize(input);

        //
        // The predicate is derived from the Symbols string.
        //
        if (normalized.Length != CodeLength
            || !normalized.All(Symbols.Contains))
        {
            return false;
        }

        code = normalized;
        return true;
    }

    /// <inheritdoc cref="TryNormalize(string?, out string?)" />
    public static bool IsValid(string? input) => TryNormalize(input, out _);

    /// <summary>
    /// The presentation the user is shown: two 4-character groups. Cosmetic only —
    /// <see cref="TryNormalize" /> strips the hyphen, so a formatted code still
    /// round-trips.
    /// </summary>
    public static string Format(string code)
    {
        if (!TryNormalize(code, out string? normalized))
        {
            throw new ArgumentException("Not a recovery code.", nameof(code));
        }

        return string.Concat(
            normalized.AsSpan(0, CodeLength / 2),
            "-".AsSpan(),
            normalized.AsSpan(CodeLength / 2));
    }

    /// <summary>
    /// The 40 bits of <see cref="EncodedByteCount" /> bytes, most significant first, as
    /// <see cref="CodeLength" /> symbols of 5 bits each.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != EncodedByteCount)
        {
            throw new ArgumentException($"Expected {EncodedByteCount} bytes, got {bytes.Length}.", nameof(bytes));
        }

        ulong bits = 0;
        foreach (byte b in bytes)
        {
            bits = (bits << 8) | b;
        }

        Span<char> chars = stackalloc char[CodeLength];
        for (int i = CodeLength - 1; i >= 0; i--)
        {
            chars[i] = Symbols[(int)(bits & 31)];
            bits >>= 5;
        }

        return new string(chars);
    }

    private static int CountKept(string input)
    {
        int kept = 0;
        foreach (char c in input)
        {
            if (c is not (' ' or '-'))
            {
                kept++;
            }
        }
        return kept;
    }

    private static char MapAlias(char c) => c switch
    {
        'I' or 'L' => '1',
        'O' => '0',
        _ => c,           // 'U' is not an alias — it is simply not a symbol, and
                          // reads as a character the alphabet rejects.
    };
}
