using System;
using TorviRo.Common.Ipc;

namespace TorviRo.UI;

/// <summary>
/// Carries the issued token together with the instant it expires.
/// </summary>
public sealed record UnlockPinSuccess(string Token, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>The session a successful unlock answer hands out; null for any other answer.</summary>
    public static UnlockPinSuccess? From(UnlockPinResponse? response)
        => response is { Success: true, Token: { } token, ExpiresAtUtc: { } expires } ? new UnlockPinSuccess(token, expires) : null;
}
