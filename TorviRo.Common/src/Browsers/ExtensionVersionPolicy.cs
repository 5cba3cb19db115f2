namespace TorviRo.Common.Browsers;

/// <summary>
/// Semantic dotted version comparison for extension/web-filter versions
/// (up to four numeric parts, each at most <see cref="int.MaxValue"/>),
/// together with the minimum required extension version.
/// </summary>
public static class ExtensionVersionPolicy
{
    /// <summary>The minimum required version of the shipped Chromium extension.</summary>
    public const string MinimumExtensionVersion = "1.6.0";

    /// <summary>
    /// Caps the raw length before splitting, so oversized input is rejected before any parsing
    /// work.
    /// </summary>
    public const int MaxLength = 20;
    public const int MaxParts = 4;

    public static bool TryNormalize(string raw, out string normalized)
    {
        normalized = string.Empty;
        if (!TryParse(raw, out var parts)) return false;
        // Leading zeros are dropped and the part count is kept, so "01.006" becomes "1.6", not
        // "1.6.0".
        normalized = string.Join('.', parts);
        return true;
    }

    /// <summary>
    /// Compares two versions component-by-component, treating missing
    /// components as 0. Returns -1/0/1. Non-conforming versions sort below
    /// conforming ones, and two non-conforming versions compare equal.
    /// </summary>
    public static int Compare(string left, string right)
    {
        var leftOk = TryParse(left, out var a);
        var rightOk = TryParse(right, out var b);
        // Booleans order false before true, so a non-conforming side sorts lower and two failures
        // return 0.
        if (!leftOk || !rightOk) return leftOk.CompareTo(rightOk);
        for (var index = 0; index < MaxParts; index++)
        {
            // Missing parts count as 0, so "1.6" equals "1.6.0".
            var l = index < a.Length ? a[index] : 0;
            var r = index < b.Length ? b[index] : 0;
            if (l != r) return l.CompareTo(r);
        }
        return 0;
    }

    /// <summary>
    /// A non-conforming version is never at least the minimum.
    /// </summary>
    public static bool IsAtLeastMinimum(string version)
        => TryParse(version, out _) && Compare(version, MinimumExtensionVersion) >= 0;

    /// <summary>True only for a CONFORMING version strictly below the minimum.</summary>
    public static bool IsBelowMinimum(string version)
        => TryParse(version, out _) && Compare(version, MinimumExtensionVersion) < 0;

    private static bool TryParse(string raw, out int[] parts)
    {
        parts = Array.Empty<int>();
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxLength) return false;
        var segments = raw.Split('.');
        if (segments.Length > MaxParts) return false;
        var result = new int[segments.Length];
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            // Rejects empty parts such as "1..2" or a trailing dot.
            if (segment.Length == 0) return false;
            long value = 0;
            foreach (var ch in segment)
            {
                // Only ASCII 0-9 count, so signs, spaces and other Unicode digits fail.
                if (!char.IsAsciiDigit(ch)) return false;
                value = (value * 10) + (ch - '0');
                // Checked after every digit, so the long cannot overflow before an over-range part
                // is rejected.
                if (value > int.MaxValue) return false;
            }
            result[index] = (int)value;
        }
        parts = result;
        return true;
    }
}
