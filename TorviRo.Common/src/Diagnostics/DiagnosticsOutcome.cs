namespace TorviRo.Common.Diagnostics;

/// <summary>
/// A diagnostic job the agent ran, waiting to be reported to the backend.
///
/// Deliberately thin, so it round-trips through JSON without needing anything
/// beyond its own values.
/// </summary>
public sealed record DiagnosticsOutcome(string Id, bool Done, string Detail,
    DateTimeOffset ExpiresUtc, bool AckDelivered = false);
