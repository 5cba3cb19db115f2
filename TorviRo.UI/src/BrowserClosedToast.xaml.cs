/*
 * Shows a child-facing toast naming the browser from the notification, pinned to the bottom-right
 * corner of the work area. It closes itself after 60 seconds, and hovering pauses that countdown.
 * The configure button closes the toast and then raises ConfigureExtensionRequested for whoever
 * opened it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TorviRo.Common.Ipc;

namespace TorviRo.UI;

/// <summary>
/// Child-facing toast shown when the Service blocks a browser whose PrivafenGuard
/// extension is absent. Bottom-right, above the taskbar, independent of the
/// parental Dashboard; auto-dismisses after 60s or on click.
/// </summary>
public partial class BrowserClosedToast : Window
{
    private readonly DispatcherTimer _dismissTimer;

    public BrowserClosedToast(BrowserClosedNotification notification)
    {
        InitializeComponent();
        MessageText.Text = notification.DisplayName +
            " was closed because the PrivafenGuard extension is not installed in it. Install it to keep using " +
            notification.DisplayName + ".";

        // ActualWidth and ActualHeight are only known after layout, so the window is positioned in
        // Loaded, 16 px in from the right and bottom edges of the work area.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };

        _dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _dismissTimer.Tick += (_, _) => Close();
        _dismissTimer.Start();
    }

    public event EventHandler? ConfigureExtensionRequested;

    /// <summary>
    /// Stop then Start restarts the full 60-second countdown once the pointer leaves.
    /// </summary>
    private void OnMouseEnter(object sender, MouseEventArgs e) => _dismissTimer.Stop();
    private void OnMouseLeave(object sender, MouseEventArgs e) => _dismissTimer.Start();

    private void OnDismissClick(object sender, RoutedEventArgs e) => Close();

    private void OnConfigureExtensionClick(object sender, RoutedEventArgs e)
    {
        // The toast is already closed by the time subscribers handle the request.
        Close();
        ConfigureExtensionRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer keeps a pending Tick from calling Close on an already closed window.
        _dismissTimer.Stop();
        base.OnClosed(e);
    }
}
