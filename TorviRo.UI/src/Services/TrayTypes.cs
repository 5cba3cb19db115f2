/*
 * Shared tray types: the three icon states that TrayStatus.From chooses between, the interface the
 * App uses to drive the icon, its tooltip, its menu and its balloon tips, and a fixed colour
 * palette for the tray menu.
 */
using System.Drawing;

namespace TorviRo.UI.Services;

/// <summary>Which of the three tray icons is shown.</summary>
public enum TrayIconState
{
    /// <summary>
    /// TrayStatus.Unreachable also uses Off, for when the service cannot be reached.
    /// </summary>
    Off,
    Active,
    Paused,
}

/// <summary>The tray icon as the App drives it.</summary>
public interface INotifyIconHost : IDisposable
{
    bool Visible { get; set; }

    TrayIconState IconState { get; set; }

    string Text { get; set; }

    /// <summary>
    /// The menu can only be set, as a whole list, and is never read back through this interface.
    /// </summary>
    IReadOnlyList<TrayMenuItem> MenuItems { set; }

    event EventHandler? DoubleClick;

    event EventHandler? BalloonTipClicked;

    void ShowBalloonTip(string title, string text, int timeoutMs = 5000);
}

/// <summary>The tray menu's colours.</summary>
public static class TrayMenuTheme
{
    public static readonly Color Surface = Color.FromArgb(0xFF, 0xFF, 0xFF);
    public static readonly Color Text = Color.FromArgb(0x20, 0x20, 0x20);
    public static readonly Color DisabledText = Color.FromArgb(0x80, 0x80, 0x80);
    public static readonly Color Border = Color.FromArgb(0xD0, 0xD0, 0xD0);
    public static readonly Color Hover = Color.FromArgb(0xE8, 0xF0, 0xFA);
    public static readonly Color Pressed = Color.FromArgb(0xCC, 0xDD, 0xF2);
}
