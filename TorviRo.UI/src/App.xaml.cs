using System.Diagnostics;
using System.Windows;
using TorviRo.Common.Ipc;
using TorviRo.UI.Pause;
using TorviRo.UI.Services;

namespace TorviRo.UI;

/// <summary>
/// The program's start: the theme, one service client and one parent session, the tray icon with
/// the settings window, and the popups the service's notifications open.
/// </summary>
public partial class App : Application
{
    private readonly GuardServiceClient _client = new();
    private readonly ActivityStore _store = new();
    /// <summary>
    /// Keys are compared ignoring case: executable names, "settings", "setup-wizard" and "pause:"
    /// plus the pause id. The first-run wizard and the extension-fix wizard share "setup-wizard",
    /// so only one of them is open at a time.
    /// </summary>
    private readonly Dictionary<string, Window> _popups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both are assigned in OnStartup before any handler, window or OnExit can reach them.
    /// </summary>
    private ParentSession _session = null!;
    private INotifyIconHost _tray = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.ApplyStartupTheme(this, _store);
        _session = new ParentSession();
        _tray = new WinFormsNotifyIconHost { Visible = true };
        // The tray shows Unreachable until the first config refresh succeeds.
        ShowTray(TrayStatus.Unreachable);
        _tray.DoubleClick += (_, _) => OpenSettings();

        _client.AppBlocked += (_, n) => OnUi(() => ShowOnce(n.ExeName, () => new BlockDialog(_client, _session, n, n.DisplayName)));
        _client.ShortFormFeedBlocked += (_, n) => OnUi(() => ShowOnce(BlockDialog.FeedExeName(n.PlatformId), () => new BlockDialog(_client, _session, n.PlatformId)));
        _client.PauseRequested += (_, n) => OnUi(() => ShowPause(n));
        // Limit warnings go through no key, so each notification opens its own toast.
        _client.LimitWarning += (_, n) => OnUi(() => new LimitWarningToast(_client, _session, n.Target, n.IsCategory, n.RemainingMinutes, n.DisplayName).Show());
        _client.BrowserClosed += (_, n) => OnUi(() =>
        {
            var toast = new BrowserClosedToast(n);
            toast.ConfigureExtensionRequested += (_, _) => ShowOnce("setup-wizard", () => new OnboardingWindow(_client, machine: Onboarding.OnboardingStateMachine.ForBrowserExtensionFix(), parentSession: _session));
            toast.Show();
        });
        _client.ConfigChanged += (_, _) => OnUi(() => _ = RefreshTrayAsync());
        // Started without awaiting; the loop never returns.
        _ = ListenAsync();

        // First run: the setup wizard until it has been finished once.
        if (!new Onboarding.FileOnboardingStateStore().IsCompleted)
        {
            ShowOnce("setup-wizard", () => new OnboardingWindow(_client, parentSession: _session));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray.Dispose();
        _session.Dispose();
        base.OnExit(e);
    }

    /// <summary>Keeps the notification subscription open, reconnecting every few seconds while the service is away.</summary>
    private async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                await RefreshTrayAsync().ConfigureAwait(true);
                await _client.SubscribeAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                // The service is not running (yet): the tray stays Off.
            }

            // Reached when the subscription ends or fails. ConfigureAwait(true) keeps each retry
            // and ShowTray on the UI thread, where ListenAsync started.
            ShowTray(TrayStatus.Unreachable);
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
        }
    }

    private async Task RefreshTrayAsync()
    {
        try
        {
            var config = await _client.GetConfigAsync().ConfigureAwait(true);
            var grace = await _client.GetRemovalGraceStatusAsync().ConfigureAwait(true);
            ShowTray(TrayStatus.From(config, grace));
        }
        catch
        {
            ShowTray(TrayStatus.Unreachable);
        }
    }

    private void ShowTray(TrayStatus status)
    {
        _tray.IconState = status.State;
        _tray.Text = status.Tooltip;
        _tray.MenuItems = [.. status.Rows.Select(row => new TrayMenuItem(row, null, enabled: false)), TrayMenuItem.Separator, new TrayMenuItem("Open settings", OpenSettings)];
    }

    private void OpenSettings() => ShowOnce("settings", () => new SettingsWindow(_client, _session, _store));

    private void ShowPause(PauseRequestedNotification notification)
    {
        // Only requests for this process's Windows session open a dialog; the rest are dropped.
        if (PauseDialogViewModel.IsForSession(notification, Process.GetCurrentProcess().SessionId))
        {
            ShowOnce("pause:" + notification.PauseId,
                () => new PauseDialog(new PauseDialogViewModel(notification, _client.AnswerPauseAsync)));
        }
    }

    /// <summary>Opens at most one popup per key at a time.</summary>
    private void ShowOnce(string key, Func<Window> create)
    {
        if (_popups.ContainsKey(key))
        {
            return;
        }

        var window = create();
        _popups[key] = window;
        // Freeing the key on close lets a later notification open the same popup again.
        window.Closed += (_, _) => _popups.Remove(key);
        window.Show();
    }

    /// <summary>
    /// Queued onto the UI thread so windows are created there, whichever thread raised the event.
    /// </summary>
    private void OnUi(Action action) => Dispatcher.BeginInvoke(action);
}
