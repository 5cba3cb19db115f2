using TorviRo.Common.Commands;

namespace TorviRo.Common.Posture;

/// <summary>
/// The agent's posture-report loop. ReportAsync captures and sends the posture; SetRequirements
/// applies the backend's requirements; HandlePushedCommand routes a pushed command.
/// </summary>
public interface IPostureReporter
{
    /// <summary>
    /// The token and device id are passed on every call rather than stored, so each report uses
    /// whatever credentials the caller currently holds.
    /// </summary>
    Task ReportAsync(string accessToken, string uniqueDeviceId, string agentVersion, CancellationToken ct = default);

    /// <summary>Receives the requirements from the backend. Defaults to a no-op for
    /// implementations that have no enforcement wiring.</summary>
    void SetRequirements(PostureRequirements requirements) { }

    /// <summary>Receives a pushed command. Default is a no-op for implementations that don't
    /// route pushed commands.</summary>
    void HandlePushedCommand(IncomingCommand command) { }
}
