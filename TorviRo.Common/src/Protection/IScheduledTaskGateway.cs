/*
 * Registers, removes and checks a named watchdog scheduled task by its task name.
 */
namespace TorviRo.Common.Protection;

public interface IScheduledTaskGateway
{
    void RegisterWatchdog(string taskName, string exePath, string arguments);

    void UnregisterWatchdog(string taskName);

    bool IsWatchdogRegistered(string taskName);
}
