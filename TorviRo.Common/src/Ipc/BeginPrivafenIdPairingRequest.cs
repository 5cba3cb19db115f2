namespace TorviRo.Common.Ipc;

/// <summary>
/// Starts a Privafen ID device-pairing attempt, run by the daemon.
/// </summary>
public sealed record BeginPrivafenIdPairingRequest
{
    /// <summary><see cref="PrivafenIdPairingMode.Create"/> or
    /// <see cref="PrivafenIdPairingMode.DedicatedChild"/>.</summary>
    public string Mode { get; init; } = PrivafenIdPairingMode.DedicatedChild;

    /// <summary>The child's name for <see cref="PrivafenIdPairingMode.Create"/>.</summary>
    public string ChildName { get; init; } = string.Empty;

    /// <summary>The child's lock PIN for <see cref="PrivafenIdPairingMode.Create"/>.</summary>
    public string LockPin { get; init; } = string.Empty;

    /// <summary>This device's display name for the parent's device list.</summary>
    public string DeviceName { get; init; } = string.Empty;
}

/// <summary>The authorization Privafen handed out for the attempt just started.</summary>
public sealed record BeginPrivafenIdPairingResponse
{
    /// <summary><see cref="Unavailable"/> when Privafen couldn't be reached or declined.</summary>
    public required string Status { get; init; }

    /// <summary>
    /// Optional detail accompanying Status. It is null when no error text was supplied.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>Whether pairing is available in this build.</summary>
    public required bool Available { get; init; }

    /// <summary>
    /// Nullable, so a response that carries no authorization can leave it unset.
    /// </summary>
    public string? Code { get; init; }

    /// <summary>
    /// Nullable for the same reason as Code.
    /// </summary>
    public string? VerificationUrl { get; init; }

    /// <summary>
    /// Nullable, so a missing expiry stays distinct from any real point in time.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>How long the caller should wait between status polls (RFC 8628).</summary>
    public int IntervalSeconds { get; init; }

    /// <summary>
    /// Compare Status against this constant rather than a retyped literal. Available is a separate
    /// flag set independently of it.
    /// </summary>
    public const string Unavailable = "Unavailable";
}
