/*
 * Shows a banner with a countdown only while the bound ParentSession reports IsUnlocked, and
 * raises LockRequested when Lock now is clicked. Setting Session moves the PropertyChanged
 * subscription from the old session to the new one and refreshes at once. Later notifications for
 * IsUnlocked, RemainingText or a null name refresh it again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TorviRo.UI.Services;

namespace TorviRo.UI;

public partial class SessionBanner : UserControl
{
    public static readonly DependencyProperty SessionProperty =
        DependencyProperty.Register(nameof(Session), typeof(ParentSession), typeof(SessionBanner),
            new PropertyMetadata(null, OnSessionChanged));

    public SessionBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised when the user clicks Lock now.
    /// </summary>
    public event EventHandler? LockRequested;

    public ParentSession? Session
    {
        get => (ParentSession?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    /// <summary>
    /// With no session the countdown reads "0:00".
    /// </summary>
    public string RemainingText => Session?.RemainingText ?? "0:00";

    private static void OnSessionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var banner = (SessionBanner)d;
        // Unhooking the old session stops a replaced session from still refreshing this banner.
        if (e.OldValue is ParentSession old)
        {
            old.PropertyChanged -= banner.OnSessionPropertyChanged;
        }
        if (e.NewValue is ParentSession fresh)
        {
            fresh.PropertyChanged += banner.OnSessionPropertyChanged;
        }
        banner.Refresh();
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name signals that all properties may have changed, so it refreshes too.
        if (e.PropertyName is nameof(ParentSession.IsUnlocked) or nameof(ParentSession.RemainingText) or null)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        var session = Session;
        // A null session collapses the banner just like a locked one.
        Visibility = session is { IsUnlocked: true } ? Visibility.Visible : Visibility.Collapsed;
        CountdownText.Text = RemainingText;
    }

    private void OnLockNowClick(object sender, RoutedEventArgs e) => LockRequested?.Invoke(this, EventArgs.Empty);
}
