namespace TorviRo.Common.Commands;

using TorviRo.Common.Diagnostics;

/// <summary>A verified, authentic command.</summary>
public sealed record VerifiedCommand(
    string Id,
    string Kind,
    DiagnosticsRequest? Diagnostics = null);
