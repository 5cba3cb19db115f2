namespace TorviRo.Common.Commands;

using TorviRo.Common.Diagnostics;

/// <summary>One verification candidate from the server response.</summary>
public sealed record IncomingCommand(string Id, string Kind, string Blob);

/// <summary>One acknowledgement sent up on the next check-in.</summary>
public sealed record CommandAck(string Id, bool Done, string Detail);

/// <summary>
/// Verifies commands from the check-in response and dispatches at most four of them.
/// Wipe requires the explicit switch.
/// </summary>
public sealed class CommandRunner
{
    private CommandVerifier _verifier;
    private ICommandExecutor _executor;
    private bool _wipeEnabled;
    private IDiagnosticsSink? _diagnostics;

    public CommandRunner(
        CommandVerifier verifier,
        ICommandExecutor executor,
        bool wipeEnabled,
        IDiagnosticsSink? diagnostics = null)
    {
        _verifier = verifier;
        _executor = executor;
        _wipeEnabled = wipeEnabled;
        _diagnostics = diagnostics;
    }

    /// <summary>True when the control plane should drop the command from PENDING delivery.</summary>
    public static bool IsRejection(CommandAck ack) =>
        !ack.Done
        && (ack.Detail?.StartsWith("rejected", StringComparison.Ordinal) == true
            || ack.Detail == "unsupported_schema");

    /// <summary>Verify and dispatch the candidates; return the acks to send.</summary>
    public IReadOnlyList<CommandAck> Run(IEnumerable<IncomingCommand> commands)
    {
        var acks = new List<CommandAck>();
        // Candidates past the fourth are neither run nor acknowledged in this pass.
        foreach (IncomingCommand candidate in commands.Take(4))
        {
            VerifiedCommand? verified = _verifier.Verify(candidate.Blob, out string? why);
            // A recognised kind names the failure even when verification fails.
            bool diagnosticsCandidate = candidate.Kind == "collect_diagnostics"
                || verified?.Kind == "collect_diagnostics";
            // The signed id must match the outer id, so a valid signature cannot be replayed under
            // another command's id.
            if (verified is null || verified.Id != candidate.Id)
            {
                // why is read only when Verify returned null, where it carries the reason.
                string reason = verified is null ? why! : "id mismatch";
                if (!diagnosticsCandidate)
                {
                    acks.Add(new CommandAck(candidate.Id, false, "rejected: " + reason));
                }
                else if (!(_diagnostics?.Knows(candidate.Id) ?? false))
                {
                    // Diagnostics failures use underscore codes, e.g. "id mismatch" becomes
                    // "rejected_id_mismatch"; "unsupported schema" goes as "unsupported_schema",
                    // which IsRejection also treats as a rejection.
                    string code = reason.Replace(' ', '_');
                    acks.Add(new CommandAck(
                        candidate.Id,
                        false,
                        reason == "unsupported schema" ? code : "rejected_" + code));
                }

                continue;
            }

            DiagnosticsRequest? diagnostics = verified.Diagnostics;
            if (diagnostics is not null)
            {
                if (_diagnostics is null)
                {
                    acks.Add(new CommandAck(candidate.Id, false, "unsupported"));
                }
                else if (_diagnostics.Accept(diagnostics) is CommandAck own)
                {
                    acks.Add(own);
                }

                continue;
            }

            // Wipe runs only when the agent was built with the switch on; otherwise it is
            // acknowledged as not done.
            if (verified.Kind == "wipe" && !_wipeEnabled)
            {
                acks.Add(new CommandAck(candidate.Id, false, "wipe is disabled on this agent"));
                continue;
            }

            (bool done, string detail) = _executor.Execute(verified.Kind);
            acks.Add(new CommandAck(candidate.Id, done, detail));
        }

        return acks;
    }
}
