/*
 * Keeps a parent-session token and its expiry in memory, and while a token is held a one-second
 * timer re-raises the countdown properties so bound UI refreshes. Unlock and Lock are the only
 * writers, and each raises change notifications for every property. Expiry is checked against the
 * current UTC clock on every read and every tick. A tick that finds the session expired calls
 * Lock, which clears the state and stops the timer.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Windows.Threading;

namespace TorviRo.UI.Services;

/// <summary>
/// Holds the parent-session token (obtained via PIN) and its expiry, and exposes an observable
/// <see cref="PropertyChangedEventArgs"/>-raising <see cref="Remaining"/> countdown.
/// </summary>
public sealed class ParentSession : INotifyPropertyChanged, IDisposable
{
    private readonly DispatcherTimer _timer;
    private string? _token;
    private DateTimeOffset? _expiresAtUtc;

    public ParentSession()
    {
        // A DispatcherTimer runs its ticks on the dispatcher of the thread that created it, so
        // PropertyChanged from ticks is raised on that thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Opaque; set/cleared only via <see cref="Unlock"/>/<see cref="Lock"/>.</summary>
    public string? Token => _token;

    public DateTimeOffset? ExpiresAtUtc => _expiresAtUtc;

    /// <summary>
    /// Needs both a token and an expiry strictly in the future; an expiry equal to now already
    /// counts as locked.
    /// </summary>
    public bool IsUnlocked => _token != null && _expiresAtUtc is { } exp && exp > DateTimeOffset.UtcNow;

    /// <summary>Live remaining time; <see cref="TimeSpan.Zero"/> when locked or expired.</summary>
    public TimeSpan Remaining
    {
        get
        {
            if (_expiresAtUtc is not { } expiresAtUtc)
            {
                return TimeSpan.Zero;
            }

            var remaining = expiresAtUtc - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public string RemainingText
    {
        get
        {
            var r = Remaining;
            // Minutes are not capped at 59: 125 seconds shows "2:05" and 90 minutes shows "90:00".
            return $"{(int)r.TotalMinutes}:{r.Seconds:D2}";
        }
    }

    /// <summary>Sets the session token and expiry and starts the countdown timer.</summary>
    public void Unlock(string token, DateTimeOffset expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(token);
        _token = token;
        _expiresAtUtc = expiresAtUtc;
        _timer.Start();
        RaiseAllChanged();
    }

    public void Lock()
    {
        _token = null;
        _expiresAtUtc = null;
        _timer.Stop();
        RaiseAllChanged();
    }

    private void Tick()
    {
        // Covers a tick that arrives after Lock has cleared the token.
        if (_token == null)
        {
            return;
        }

        if (!IsUnlocked)
        {
            Lock();
            return;
        }

        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(RemainingText));
    }

    private void RaiseAllChanged()
    {
        OnPropertyChanged(nameof(Token));
        OnPropertyChanged(nameof(ExpiresAtUtc));
        OnPropertyChanged(nameof(IsUnlocked));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(RemainingText));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Only stops the timer; the token and expiry stay set and no notifications are raised.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
