using TorviRo.Common.Ipc;

namespace TorviRo.UI.Pause;

/// <summary>
/// The pause popup's state machine, kept WPF-free so it's unit-testable without a window.
/// Continue stays disabled until the countdown finishes; a too-early Continue reply reopens
/// the popup in place (after a ~1 s refire cooldown), and a limit-reached reply swaps the
/// title. The popup never executes an answer itself — it reports it to the host
/// through the injected resolver.
/// </summary>
public sealed class PauseDialogViewModel
{
    public const string StatusOk = "Ok";
    public const string StatusTooEarly = "TooEarly";
    public const string StatusLimitReached = "LimitReached";
    public const string StatusWrongSession = "WrongSession";

    private const string WrongSessionError =
        "PrivafenGuard could not confirm this answer came from your session. Please try again.";

    private PauseRequestedNotification _notification;
    private readonly Func<string, string, Task<string>> _resolve;
    private readonly TimeProvider _clock;
    /// <summary>
    /// This is an absolute unlock time. RemainingSeconds is derived from the clock on each read, so
    /// missed ticks don't skew the countdown.
    /// </summary>
    private DateTimeOffset _unlockAt;
    /// <summary>
    /// This stays set while a resolve call is in flight, which blocks double submission. Reopen
    /// clears it.
    /// </summary>
    private bool _answered;

    public PauseDialogViewModel(
        PauseRequestedNotification notification,
        Func<string, string, Task<string>> resolve,
        TimeProvider? clock = null)
    {
        _notification = notification ?? throw new ArgumentNullException(nameof(notification));
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _clock = clock ?? TimeProvider.System;
        // Negative durations clamp to 0, so such a popup unlocks immediately.
        _unlockAt = _clock.GetUtcNow().AddSeconds(Math.Max(0, notification.DurationSeconds));
    }

    /// <summary>
    /// Whether this popup was launched for OUR interactive session. A session id of 0 is
    /// treated as "unknown" and accepted.
    /// </summary>
    public static bool IsForSession(PauseRequestedNotification notification, int currentSessionId)
    {
        ArgumentNullException.ThrowIfNull(notification);
        return notification.SessionId == 0 || notification.SessionId == currentSessionId;
    }

    public string PauseId => _notification.PauseId;
    public string ExeName => _notification.ExeName;
    public string DisplayName => _notification.DisplayName;
    public bool IsLimitReached => _notification.LimitReached;

    public string Title => IsLimitReached
        ? $"You've reached today's limit for {DisplayName}"
        : $"Take a breath before opening {DisplayName}";

    public string Message => IsLimitReached
        ? "You have used all your opens for today. It will be available again tomorrow."
        : "Is this what you want to do right now? Take a moment, then decide.";

    public string OpensText => _notification.DailyOpenLimit is { } limit
        ? $"Opens today: {_notification.OpensToday} of {limit}"
        : $"Opens today: {_notification.OpensToday}";

    public int RemainingSeconds
    {
        get
        {
            var remaining = _unlockAt - _clock.GetUtcNow();
            // Rounds up: 2.1 s left shows "3", and the value reaches 0 only once the unlock time
            // has passed.
            return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds);
        }
    }

    public bool CountdownFinished => RemainingSeconds == 0;

    /// <summary>
    /// In the limit-reached state Continue is never enabled; only Cancel ("Close") remains.
    /// </summary>
    public bool CanContinue => !IsLimitReached && !_answered && CountdownFinished;
    public bool CanCancel => !_answered;

    /// <summary>
    /// Shown in place of the bare number once the countdown finishes. Not shown at all in
    /// the limit-reached state (there is no Continue button there to wait on).
    /// </summary>
    public string CountdownText => IsLimitReached
        ? string.Empty
        : CountdownFinished ? "✓" : $"{RemainingSeconds}";

    public string ContinueLabel => $"Continue to {DisplayName}";
    public string CancelLabel => IsLimitReached ? "Close" : "Not now";

    /// <summary>Non-null while the popup is reopened after a refused answer.</summary>
    public string? Error { get; private set; }

    public event EventHandler? Changed;

    /// <summary>Driven by the window's 1-second countdown timer.</summary>
    public void Tick() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>True when the popup may close; false when it is reopened
    /// (TooEarly, limit reached, wrong session or host unreachable) — in which case the window stays open.</summary>
    public async Task<bool> ContinueAsync()
    {
        if (!CanContinue)
            return false;

        // This is set before the await, so a second click during the call sees CanContinue as
        // false.
        _answered = true;

        string status;
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so the Changed handlers raised
            // by Reopen run on the UI thread.
            status = await _resolve(PauseId, "continue").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any failure reopens the popup with the message; the answer is not retried
            // automatically.
            return Reopen($"Could not reach PrivafenGuard: {ex.Message}");
        }

        switch (status)
        {
            case StatusOk:
                return true;
            case StatusTooEarly:
                // With rounding up, the countdown shows "1" and then "✓".
                _unlockAt = _clock.GetUtcNow().AddSeconds(1); // mandatory re-wait
                return Reopen(null);
            case StatusLimitReached:
                _notification = _notification with { LimitReached = true };
                return Reopen(null);
            case StatusWrongSession:
                return Reopen(WrongSessionError);
            // Unrecognised statuses close the popup.
            default:
                return true;
        }
    }

    /// <summary>True when the popup may close (cancel acknowledged or not required).</summary>
    public async Task<bool> CancelAsync()
    {
        if (!CanCancel)
            return false;

        _answered = true;
        string? status = null;
        try
        {
            status = await _resolve(PauseId, "cancel").ConfigureAwait(true);
        }
        catch
        {
            // Cancel failing silently is fine.
        }
        // Only WrongSession keeps the popup open. A failed call or any other status closes it.
        return status == StatusWrongSession ? Reopen(WrongSessionError) : true;
    }

    private bool Reopen(string? error)
    {
        // Clearing _answered re-enables the buttons. A null error clears any earlier message, as
        // happens after TooEarly.
        _answered = false;
        Error = error;
        Changed?.Invoke(this, EventArgs.Empty);
        return false;
    }
}
