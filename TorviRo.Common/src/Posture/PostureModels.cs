namespace TorviRo.Common.Posture;

/// <summary>
/// Posture requirements the reporter enforces after a check-in.
/// </summary>
public sealed record PostureRequirements(bool Firewall = false, bool AntivirusRealtime = false);

/// <summary>A required posture setting this guard acted on during a cycle.</summary>
public sealed record EnforcementAction(string Setting, bool Attempted, bool Succeeded, string? Error);
