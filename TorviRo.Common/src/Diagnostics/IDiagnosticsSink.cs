namespace TorviRo.Common.Diagnostics;

using TorviRo.Common.Commands;

/// <summary>Accepts verified diagnostics requests.</summary>
public interface IDiagnosticsSink
{
    /// <summary>
    /// Lets a caller check whether a request id is already held before accepting it again.
    /// </summary>
    bool Knows(string id);
    CommandAck? Accept(DiagnosticsRequest request);
}

/// <summary>Source of command acks not yet delivered.</summary>
public interface IDeferredAckSource
{
    IReadOnlyList<CommandAck> UndeliveredAcks();
    /// <summary>
    /// Ids passed here should no longer appear in UndeliveredAcks.
    /// </summary>
    void MarkDelivered(IEnumerable<string> ids);
}
