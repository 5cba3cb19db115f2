/*
 * Holds one tray menu entry whose text, click action and enabled flag are fixed at construction
 * and cannot change afterwards.
 */
namespace TorviRo.UI.Services;

/// <summary>One entry of the tray icon's menu.</summary>
public sealed class TrayMenuItem
{
    public TrayMenuItem(string? text, Action? onClick, bool enabled = true)
    {
        Text = text;
        OnClick = onClick;
        Enabled = enabled;
    }

    public string? Text { get; }

    public Action? OnClick { get; }

    public bool Enabled { get; }

    /// <summary>
    /// One shared instance with no text, no action and disabled.
    /// </summary>
    public static readonly TrayMenuItem Separator = new TrayMenuItem(null, null, false);
}
