namespace TorviRo.Common.Diagnostics;

/// <summary>
/// Protocol constants shared by the child and the parent side of the diagnostics command.
/// </summary>
public static class DiagnosticsContract
{
    public const string CommandKind = "collect_diagnostics";
    public const string Capability = "collect_diagnostics.v1";
    public const int SchemaVersion = 1;
    public const string ScopeBasic = "basic";
    public const string ScopeFullLogs = "full_logs";

    /// <summary>
    /// The upload credential must survive past the parent's expiry instant so
    /// an in-flight upload can finish. Child and broker derive this value the
    /// same way, so only its existence is protocol.
    /// </summary>
    public static readonly TimeSpan ExpiryLeeway = TimeSpan.FromMinutes(5);
}

/// <summary>One signed payload element, as received from the web command envelope.</summary>
public sealed record DiagnosticsRequest(
    string Id,
    string Scope,
    int SchemaVersion,
    string Ticket,
    long MaxBytes,
    string UploadUrl,
    string Dev,
    DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// Any scope other than full_logs, including an unknown one, is treated as basic.
    /// </summary>
    public bool IncludesLogs => Scope == DiagnosticsContract.ScopeFullLogs;

    public override string ToString() => $"DiagnosticsRequest {{ Id = {Id}, Scope = {Scope}, ExpiresUtc = {ExpiresUtc:O} }}";
}
