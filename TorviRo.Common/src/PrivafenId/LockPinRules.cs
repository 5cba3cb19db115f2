namespace TorviRo.Common.PrivafenId;

/// <summary>The child's Privafen ID lock PIN: 6 to 10 digits.</summary>
public static class LockPinRules
{
    public const int MinLength = 6;

    public const int MaxLength = 10;

    public static bool IsValid(string? pin) => Describe(pin) is null;

    /// <summary>Null when <paramref name="pin"/> is acceptable, else what is wrong with it.</summary>
    public static string? Describe(string? pin)
    {
        if (string.IsNullOrEmpty(pin) || pin.Length < MinLength || pin.Length > MaxLength)
            return $"The lock PIN must be {MinLength} to {MaxLength} digits.";
        return pin.All(char.IsAsciiDigit) ? null : "The lock PIN must contain digits only.";
    }
}
