namespace TorviRo.Common.Ipc;

/// <summary>Raises an event when diagnostics are requested.</summary>
public interface IDiagnosticsNotifier
{
    /// <summary>
    /// Raised with the notification describing the requested diagnostics.
    /// </summary>
    event EventHandler<DiagnosticsNotification> DiagnosticsRequested;
}
