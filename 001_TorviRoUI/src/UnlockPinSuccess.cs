using System;

namespace TorviRo.UI;

/// <summary>
/// Carries the issued token together with the instant it expires.
/// </summary>
public sealed record UnlockPinSuccess(string Token, DateTimeOffset ExpiresAtUtc);
