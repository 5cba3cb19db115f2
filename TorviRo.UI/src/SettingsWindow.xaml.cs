/*
 * Loads the config, today's dashboard and the Privafen ID state once the window is shown, and
 * reloads all three after every save. Async handlers run their work through Run, which turns an
 * exception into status text. Edits open a modal dialog, then pass a function of the current
 * config for one named section to BlockedAppAllowance, and SaveAsync reports the outcome.
 * EnsureSession supplies the parent session token to the writer, the sync provider and the
 * Privafen ID dialogs, asking for the PIN when needed.
 */
using System.Windows;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.TimeLimits;
using TorviRo.UI.OverviewTab;
using TorviRo.UI.Pause;
using TorviRo.UI.Services;

namespace TorviRo.UI;

/// <summary>
/// The parent's place: today's overview, the rule lists with their dialogs, the Privafen ID card,
/// the session banner and the theme switch. Each change writes its one section with the parent session.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly GuardServiceClient _client;
    private readonly ParentSession _session;
    private readonly ActivityStore _store;
    private readonly BlockedAppAllowance _writer;
    private readonly PrivafenIdSyncProvider _sync;
    /// <summary>
    /// Starts empty and is replaced by each ReloadAsync. EditLimitAsync builds its target choices
    /// from whatever was loaded last.
    /// </summary>
    private GuardConfig _config = new();

    public SettingsWindow(GuardServiceClient client, ParentSession session, ActivityStore store)
    {
        // Named elements such as Banner and DarkThemeBox are only set once InitializeComponent has
        // run, so it must come first.
        InitializeComponent();
        (_client, _session, _store) = (client, session, store);
        // EnsureSession shows a modal PIN dialog synchronously, so its token, or null when
        // cancelled, is wrapped in a completed task. The writer's bool is passed through unchanged
        // as the refresh flag.
        _writer = new BlockedAppAllowance(client.GetConfigAsync, client.ApplySectionsAsync, refresh => Task.FromResult(EnsureSession(this, refresh)));
        // The session callback never forces a new PIN. The pairing callback opens the pairing
        // dialog with the token it is given and wraps the dialog's result tuple in a completed
        // task.
        _sync = new PrivafenIdSyncProvider(client, _ => Task.FromResult(EnsureSession(this, false)),
            (token, _) => Task.FromResult<(bool, string?, PrivafenIdDeviceMode?)>(PrivafenIdPairingDialog.RequestPairingChoosingMode(this, client, token)));
        // The view model is built inside Dispatcher.InvokeAsync, so the card is updated on the
        // window's thread whichever thread raises StateChanged.
        _sync.StateChanged += (_, _) => Dispatcher.InvokeAsync(() => AccountCard.DataContext = new PrivafenIdSyncCardViewModel(_sync.State));
        Banner.Session = session;
        DarkThemeBox.IsChecked = ThemeManager.Current == AppTheme.Dark;
        // The first load waits for Loaded and goes through Run, so a failed load shows as a status
        // message instead of throwing.
        Loaded += (_, _) => Run(ReloadAsync);
    }

    /// <summary>The live session token, asking for the PIN when locked (always when refreshing); null when the parent cancels.</summary>
    private string? EnsureSession(Window owner, bool refresh)
    {
        if (refresh)
        {
            _session.Lock();
        }

        if (!_session.IsUnlocked)
        {
            // A refused dialog and a success without an unlock result both return null here.
            // OnJoinClick and OnApproveWritesClick then open nothing.
            if (!PinDialog.RequestUnlock(owner, _client, out var unlock) || unlock is null)
            {
                return null;
            }

            // The token and its expiry go into the shared session, so the banner and later
            // EnsureSession calls see them.
            _session.Unlock(unlock.Token, unlock.ExpiresAtUtc);
        }

        return _session.Token;
    }

    /// <summary>Runs a click's job, showing what failed instead of throwing.</summary>
    private async void Run(Func<Task> job)
    {
        // Clearing first stops an earlier message from standing beside a new job's result.
        StatusText.Text = string.Empty;
        try
        {
            // An exception escaping an async void method would be rethrown on the dispatcher.
            // Catching everything turns it into status text, and ConfigureAwait(true) keeps that
            // write on the UI thread.
            await job().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async Task ReloadAsync()
    {
        _config = await _client.GetConfigAsync().ConfigureAwait(true);
        LimitList.ItemsSource = _config.TimeLimits;
        AppRuleList.ItemsSource = _config.AppRules;
        WebsiteRuleList.ItemsSource = _config.WebsiteRules;
        PauseList.ItemsSource = PauseBeforeOpenModel.Rows(_config.MindfulPause, PauseTargetKind.App)
            .Concat(PauseBeforeOpenModel.Rows(_config.MindfulPause, PauseTargetKind.Website)).ToList();
        DurationInput.Text = _config.MindfulPause.DurationSeconds.ToString();
        // The date comes from the local clock. If the dashboard call throws, the sync state below
        // is not refreshed.
        ShowDashboard(await _client.GetDashboardAsync(DateOnly.FromDateTime(DateTime.Now)).ConfigureAwait(true));
        await _sync.RefreshStateAsync().ConfigureAwait(true);
    }

    private void ShowDashboard(GetDashboardResponse day)
    {
        SummaryText.Text = $"Screen time today: {OverviewFormat.FormatHm(day.ScreenTimeSeconds)} · Blocked tries: {day.BlockedAttemptsToday} · "
            + $"Limits reached: {day.LimitsReachedCount} · Safe internet: {day.SafeInternetState}";
        // The list is built once, so every row passes the same list of all apps' seconds to
        // FractionOfMax along with its own value.
        var appSeconds = day.AppUsage.Select(app => app.Seconds).ToList();
        AppUsageList.ItemsSource = day.AppUsage.Select(app => new DashboardAppUsageRow
        {
            Target = app.Target,
            DisplayName = app.DisplayName,
            Seconds = app.Seconds,
            HasLimit = app.HasLimit,
            LimitExceeded = app.LimitExceeded,
            BlockedAttemptCount = app.BlockedAttemptCount,
            BarFraction = OverviewFormat.FractionOfMax(app.Seconds, appSeconds),
        }).ToList();
        WebsiteList.ItemsSource = day.WebsiteActivity.Select(site => new DashboardWebsiteRow { Domain = site.Domain, BlockedCount = site.BlockedCount, Seconds = site.Seconds }).ToList();
        DayLimitList.ItemsSource = day.Limits;
        // Select's index becomes the hour. For example, the element at position 13 of
        // HourlyHistogram is drawn as hour 13, scaled against the whole histogram.
        HourBars.ItemsSource = day.HourlyHistogram.Select((seconds, hour) => new DashboardHourBar
        {
            Hour = hour, Seconds = seconds, HeightFraction = OverviewFormat.FractionOfMax(seconds, day.HourlyHistogram),
        }).ToList();
        var daySeconds = day.WeeklyScreenTime.Select(date => date.Seconds).ToList();
        DayBars.ItemsSource = day.WeeklyScreenTime.Select(date => new DashboardDayBar
        {
            Date = date.Date, Seconds = date.Seconds, IsSelectedDay = date.Date == day.Date, HeightFraction = OverviewFormat.FractionOfMax(date.Seconds, daySeconds),
        }).ToList();
    }

    /// <summary>Shows how a write ended (null: the PIN prompt was cancelled) and rereads the config.</summary>
    private async Task SaveAsync(Task<ApplyConfigSectionsResponse?> write)
    {
        // The write is awaited first. The config is then reread whatever the outcome, so the lists
        // reflect the service even after a conflict or a cancelled PIN.
        var response = await write.ConfigureAwait(true);
        await ReloadAsync().ConfigureAwait(true);
        // This is set only after the reread succeeds; if the reread throws, Run shows that error
        // instead. Any other status shows the response's Error, or for example "Could not save
        // (ERR_INVALID)." when Error is null.
        StatusText.Text = response?.Status switch
        {
            null => "Nothing was saved: no PIN was entered.",
            "Ok" => "Saved.",
            "ERR_LOCKED" => "Your PIN session ended. Try again and enter your PIN when asked.",
            "ERR_CONFLICT" => "Settings changed while saving. Please try again.",
            _ => response.Error ?? $"Could not save ({response.Status}).",
        };
    }

    private void OnLockRequested(object? sender, EventArgs e)
    {
        // The token is read before Lock so the service can be told which session to end. The local
        // lock happens at once; the service call happens only when there was a token.
        var token = _session.Token;
        _session.Lock();
        if (token is not null)
        {
            Run(() => _client.LockSessionAsync(token));
        }
    }

    /// <summary>
    /// An indeterminate checkbox (IsChecked null) counts as light.
    /// </summary>
    private void OnThemeClick(object sender, RoutedEventArgs e)
        => ThemeManager.SaveAndApply(Application.Current, _store, DarkThemeBox.IsChecked == true ? AppTheme.Dark : AppTheme.Light);

    private void OnAddLimitClick(object sender, RoutedEventArgs e) => Run(() => EditLimitAsync(null));

    private void OnEditLimitClick(object sender, RoutedEventArgs e)
    {
        if (LimitList.SelectedItem is TimeLimitRule rule)
        {
            Run(() => EditLimitAsync(rule));
        }
    }

    private void OnRemoveLimitClick(object sender, RoutedEventArgs e)
    {
        if (LimitList.SelectedItem is TimeLimitRule rule)
        {
            // This drops every limit whose Target matches exactly (ordinal, case-sensitive) and
            // whose IsCategory matches. An app limit and a category limit with the same name
            // therefore stay apart.
            Run(() => SaveAsync(_writer.WriteAsync("timeLimits", config => config.TimeLimits.Where(limit => limit.Target != rule.Target || limit.IsCategory != rule.IsCategory).ToList())));
        }
    }

    private async Task EditLimitAsync(TimeLimitRule? existing)
    {
        // Fetching a fresh app inventory can throw before any dialog opens.
        var (websites, apps, categories) = TimeLimitsTab.Choices(_config, await _client.GetAppInventoryAsync().ConfigureAwait(true));
        var dialog = new AddLimitDialog(websites, apps, categories, existing) { Owner = this };
        // A cancelled dialog or a null Result saves nothing.
        if (dialog.ShowDialog() == true && dialog.Result is { } result)
        {
            var rule = new TimeLimitRule { Target = result.Target, IsCategory = result.IsCategory, DailyMinutes = result.DailyMinutes, Days = result.Days };
            await SaveAsync(_writer.WriteAsync("timeLimits", config => TimeLimitsTab.Save(config.TimeLimits, rule))).ConfigureAwait(true);
        }
    }

    private void OnAddAppRuleClick(object sender, RoutedEventArgs e) => Run(async () =>
    {
        // The dialog gets its own PIN callback that uses the dialog as owner, so any PIN prompt
        // opens over the dialog.
        var dialog = new AddAppRuleDialog(_client, await _client.GetAppInventoryAsync().ConfigureAwait(true), owner => EnsureSession(owner, false)) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            await SaveAsync(_writer.SetAppRuleAsync(new AppRule { Match = dialog.ExeName, Action = dialog.Action })).ConfigureAwait(true);
        }
    });

    private void OnRemoveAppRuleClick(object sender, RoutedEventArgs e)
    {
        if (AppRuleList.SelectedItem is AppRule rule)
        {
            Run(() => SaveAsync(_writer.WriteAsync("appRules", config => config.AppRules.Where(old => old.Match != rule.Match).ToList())));
        }
    }

    private void OnAddWebsiteRuleClick(object sender, RoutedEventArgs e) => Run(() => EditWebsiteRuleAsync(null));

    private void OnEditWebsiteRuleClick(object sender, RoutedEventArgs e)
    {
        if (WebsiteRuleList.SelectedItem is WebsiteRule rule)
        {
            Run(() => EditWebsiteRuleAsync(rule));
        }
    }

    private void OnRemoveWebsiteRuleClick(object sender, RoutedEventArgs e)
    {
        if (WebsiteRuleList.SelectedItem is WebsiteRule rule)
        {
            Run(() => SaveAsync(_writer.WriteAsync("websiteRules", config => config.WebsiteRules.Where(old => old.Domain != rule.Domain).ToList())));
        }
    }

    /// <summary>The saved rule replaces the rule of the dialog's OriginalDomain and any other rule for its domain.</summary>
    private async Task EditWebsiteRuleAsync(WebsiteRule? existing)
    {
        var dialog = new AddWebsiteRuleDialog(existing) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is { } rule)
        {
            // For example, editing "a.com" to "b.com" while another "b.com" rule exists removes
            // both old rules and appends the edited one last, leaving a single "b.com" rule.
            await SaveAsync(_writer.WriteAsync("websiteRules", config => config.WebsiteRules
                .Where(old => old.Domain != dialog.OriginalDomain && old.Domain != rule.Domain).Append(rule).ToList())).ConfigureAwait(true);
        }
    }

    private void OnAddPauseAppClick(object sender, RoutedEventArgs e) => Run(() => EditPauseAsync(PauseTargetKind.App, null));

    private void OnAddPauseWebsiteClick(object sender, RoutedEventArgs e) => Run(() => EditPauseAsync(PauseTargetKind.Website, null));

    private void OnEditPauseClick(object sender, RoutedEventArgs e)
    {
        // Only rows marked CanEdit open the editor, while removal below accepts any pause row.
        if (PauseList.SelectedItem is PauseEntryRow { CanEdit: true } row)
        {
            Run(() => EditPauseAsync(row.Entry.Kind, row));
        }
    }

    private void OnRemovePauseClick(object sender, RoutedEventArgs e)
    {
        if (PauseList.SelectedItem is PauseEntryRow row)
        {
            // PauseBeforeOpenModel.Remove matches on the row's Key. A refusal it returns becomes
            // an exception in SavePauseAsync.
            Run(() => SavePauseAsync(pause => PauseBeforeOpenModel.Remove(pause, row.Key)));
        }
    }

    private void OnSaveDurationClick(object sender, RoutedEventArgs e)
        => Run(() => SavePauseAsync(pause => PauseBeforeOpenModel.WithDuration(pause, int.TryParse(DurationInput.Text, out var seconds) ? seconds : 0)));

    private async Task EditPauseAsync(PauseTargetKind kind, PauseEntryRow? row)
    {
        var inventory = kind == PauseTargetKind.App ? await _client.GetAppInventoryAsync().ConfigureAwait(true) : null;
        var dialog = new PauseEntryDialog(kind, row?.Entry, inventory) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is { } entry)
        {
            // A new entry is added, while an edited one replaces the entry with the row's Key.
            await SavePauseAsync(pause => row is null ? PauseBeforeOpenModel.Add(pause, entry) : PauseBeforeOpenModel.Replace(pause, row.Key, entry)).ConfigureAwait(true);
        }
    }

    /// <summary>Writes the pause list <paramref name="change"/> makes from the current one; its refusal is shown instead.</summary>
    private Task SavePauseAsync(Func<MindfulPauseSettings, (MindfulPauseSettings Updated, string? Error)> change)
        => SaveAsync(_writer.WriteAsync("mindfulPause", config =>
        {
            var (updated, error) = change(config.MindfulPause);
            // A refusal is thrown with the model's error text instead of returning a value for the
            // section.
            return error is null ? updated : throw new InvalidOperationException(error);
        }));

    private void OnSignInClick(object sender, RoutedEventArgs e) => Run(() => _sync.SignInAsync(CancellationToken.None));

    private void OnSignOutClick(object sender, RoutedEventArgs e) => Run(() => _sync.SignOutAsync(CancellationToken.None));

    private void OnSyncNowClick(object sender, RoutedEventArgs e) => Run(() => _sync.SyncNowAsync(CancellationToken.None));

    private void OnJoinClick(object sender, RoutedEventArgs e)
    {
        // The PIN is asked for before the dialog opens, and a cancelled prompt opens nothing. The
        // sync state is reread only when the dialog reports a join.
        if (EnsureSession(this, false) is { } token && PrivafenIdFleetJoinDialog.RequestJoin(this, _client, token))
        {
            Run(() => _sync.RefreshStateAsync());
        }
    }

    private void OnApproveWritesClick(object sender, RoutedEventArgs e)
    {
        // With no display name known, the dialog gets an empty string. The state is reread only
        // after an approval.
        if (EnsureSession(this, false) is { } token && PrivafenIdApproveWritesDialog.RequestApproval(this, _client, token, _sync.State.DisplayName ?? string.Empty))
        {
            Run(() => _sync.RefreshStateAsync());
        }
    }
}
