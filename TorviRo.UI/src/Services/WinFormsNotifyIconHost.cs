using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TorviRo.UI.Services;

/// <summary>
/// WinForms NotifyIcon implementation of <see cref="INotifyIconHost"/>.
/// Owns a NotifyIcon with the three state-specific icons loaded from the app's
/// Icons/ directory. Builds a themed context menu in which status text rows are
/// shown greyed out.
/// </summary>
public sealed class WinFormsNotifyIconHost : INotifyIconHost
{
    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _activeIcon;
    private readonly Icon _pausedIcon;
    private readonly Icon _offIcon;
    /// <summary>
    /// Starts as Off to match the off icon the constructor assigns. The setter keeps this field and
    /// the shown icon in step.
    /// </summary>
    private TrayIconState _iconState = TrayIconState.Off;

    public WinFormsNotifyIconHost()
    {
        var dir = AppContext.BaseDirectory;
        _activeIcon = LoadIcon(dir, "app.ico");
        _pausedIcon = LoadIcon(dir, "tray-paused.ico");
        _offIcon = LoadIcon(dir, "tray-off.ico");

        _notifyIcon = new NotifyIcon
        {
            Icon = _offIcon,
            Visible = false
        };

        // Re-raised with this host as sender, so subscribers never receive the NotifyIcon itself.
        _notifyIcon.DoubleClick += (_, _) => DoubleClick?.Invoke(this, EventArgs.Empty);
        _notifyIcon.BalloonTipClicked += (_, _) => BalloonTipClicked?.Invoke(this, EventArgs.Empty);
    }

    private static Icon LoadIcon(string baseDir, string fileName)
    {
        var path = Path.Combine(baseDir, "Icons", fileName);
        // A missing icon file falls back to the system application icon instead of throwing, so
        // the tray icon still appears.
        return File.Exists(path) ? new Icon(path) : SystemIcons.Application;
    }

    public bool Visible
    {
        get => _notifyIcon.Visible;
        set => _notifyIcon.Visible = value;
    }

    public TrayIconState IconState
    {
        get => _iconState;
        set
        {
            _iconState = value;
            // Any state other than Active or Paused, including undefined enum values, shows the
            // off icon.
            _notifyIcon.Icon = value switch
            {
                TrayIconState.Active => _activeIcon,
                TrayIconState.Paused => _pausedIcon,
                _ => _offIcon
            };
        }
    }

    public string Text
    {
        get => _notifyIcon.Text;
        // Longer text is cut to its first 63 characters; for example, a 70-character status loses
        // its last 7.
        set => _notifyIcon.Text = value.Length > 63 ? value[..63] : value;
    }

    /// <summary>
    /// Rebuild the context menu from declarative items. Every rebuild replaces the
    /// NotifyIcon's ContextMenuStrip with a fresh one, so the previous menu must be
    /// disposed or each status refresh would leak the old strip and its item objects.
    /// </summary>
    public IReadOnlyList<TrayMenuItem> MenuItems
    {
        set
        {
            var menu = new ContextMenuStrip();
            menu.Renderer = new TrayMenuRenderer();
            menu.ShowImageMargin = false;
            menu.BackColor = TrayMenuTheme.Surface;
            menu.ForeColor = TrayMenuTheme.Text;

            foreach (var item in value)
            {
                // A null Text marks a separator, and that item's Enabled and OnClick are ignored.
                if (item.Text == null)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }

                var menuItem = new ToolStripMenuItem(item.Text) { Enabled = item.Enabled };
                // The pattern copies OnClick into a local, so the lambda captures that delegate
                // rather than the item.
                if (item.OnClick is { } onClick)
                    menuItem.Click += (_, _) => onClick();
                menu.Items.Add(menuItem);
            }

            // The new strip is attached before the old one is disposed, so the icon never points
            // at a disposed menu.
            var previous = _notifyIcon.ContextMenuStrip;
            _notifyIcon.ContextMenuStrip = menu;
            DisposeMenu(previous);
        }
    }

    private static void DisposeMenu(ContextMenuStrip? menu)
    {
        if (menu is null)
            return;

        if (menu.Visible)
        {
            // Disposing the visible strip from inside its own Opening/item-click
            // handler can leave the process running. Defer until the menu closes.
            menu.Closed += (_, _) => Dispatcher.CurrentDispatcher.BeginInvoke(new Action(menu.Dispose));
            return;
        }

        menu.Dispose();
    }

    /// <summary>Exposed for tests that inspect the current menu structure.</summary>
    public ContextMenuStrip? CurrentMenu => _notifyIcon.ContextMenuStrip;

    public event EventHandler? DoubleClick;
    public event EventHandler? BalloonTipClicked;

    public void ShowBalloonTip(string title, string text, int timeoutMs = 5000)
    {
        _notifyIcon.BalloonTipTitle = title;
        _notifyIcon.BalloonTipText = text;
        _notifyIcon.ShowBalloonTip(timeoutMs);
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it doesn't linger in the tray.
        _notifyIcon.Visible = false;
        DisposeMenu(_notifyIcon.ContextMenuStrip);
        _notifyIcon.Dispose();
        _activeIcon.Dispose();
        _pausedIcon.Dispose();
        _offIcon.Dispose();
    }

}
