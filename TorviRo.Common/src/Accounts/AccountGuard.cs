namespace TorviRo.Common.Accounts;

/// <summary>The rules a new Windows account name must meet.</summary>
public static class AccountGuard
{
    public const int MaxUsernameLength = 20;

    /// <summary>Up to 20 letters, digits, '-', '_' or '.', not ending with '.'.</summary>
    public static bool IsValidUsername(string? username)
        => !string.IsNullOrEmpty(username)
            && username.Length <= MaxUsernameLength
            && username[^1] != '.'
            && username.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.');
}
