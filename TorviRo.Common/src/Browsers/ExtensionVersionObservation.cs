/*
 * Reports one browser's process name, whether its extension is installed, and its version.
 */
namespace TorviRo.Common.Browsers
{
    public sealed record ExtensionVersionObservation(string ProcessName, bool IsInstalled, string Version);
}
