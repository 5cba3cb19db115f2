/*
 * Carries the browser process name and the message text for one tray notice.
 */
namespace TorviRo.Common.Browsers
{
    public sealed record ExtensionUpdateNotice(string ProcessName, string Text);
}
