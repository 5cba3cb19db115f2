using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TorviRo.UI;

public partial class ProgressWindow : Window
{
    // Work that finishes within this delay never shows the window.
    public static readonly TimeSpan ShowDelay = TimeSpan.FromMilliseconds(300);

    // Keeps a fast-but-real operation from flickering the window shut.
    public static readonly TimeSpan MinimumVisible = TimeSpan.FromMilliseconds(600);

    public ProgressWindow(string message, string detail)
    {
        InitializeComponent();
        MessageText.Text = message;
        DetailText.Text = detail ?? string.Empty;
        // An empty detail line is collapsed so it takes no space in the size-to-content window.
        DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows a progress window while <paramref name="work"/> runs, but only after
    /// <see cref="ShowDelay"/> — quick work would otherwise flash a window for no reason.
    /// The window shows for at least <see cref="MinimumVisible"/> once it does appear.
    /// On exception it closes and rethrows, so callers keep handling errors as usual.
    /// </summary>
    public static async Task<T> RunAsync<T>(Window? owner, string message, Func<Task<T>> work, string? detail = null)
    {
        ArgumentNullException.ThrowIfNull(work);

        // The work starts before the timer, so the two run side by side. WhenAny only watches them
        // and never cancels either task.
        var task = work();

        var delayTask = Task.Delay(ShowDelay);
        var winner = await Task.WhenAny(task, delayTask).ConfigureAwait(true);
        if (ReferenceEquals(winner, task))
        {
            // Fast path: the work finished before the delay elapsed.
            return await task.ConfigureAwait(true);
        }

        var window = new ProgressWindow(message, detail);
        // WPF throws when Owner is set to a window that has not been shown yet, so the owner must
        // be loaded and visible.
        if (owner is not null && owner.IsLoaded && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            // Owner not shown yet (e.g. at startup) — fall back to a centered window.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Taken right before Show, so MinimumVisible counts from when the window actually appears.
        var shownAt = DateTime.UtcNow;
        window.Show();
        try
        {
            return await task.ConfigureAwait(true);
        }
        finally
        {
            // This also runs when the work throws, so a failure still keeps the window up for the
            // minimum time. For example, work that ends 200 ms after showing waits 400 ms more,
            // and work that ends after 700 ms closes at once.
            var elapsed = DateTime.UtcNow - shownAt;
            var remaining = MinimumVisible - elapsed;
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining).ConfigureAwait(true);
            }
            window.Close();
        }
    }

    /// <summary>Void convenience overload of <see cref="RunAsync{T}"/> — same gating,
    /// for callers whose work produces no result.</summary>
    public static async Task RunAsync(Window? owner, string message, Func<Task> work, string? detail = null)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Wraps the work in a dummy bool result so the delay logic lives in one generic path.
        await RunAsync(owner, message, async () => { await work().ConfigureAwait(true); return true; }, detail).ConfigureAwait(true);
    }
}
