/*
 * Runs registered jobs repeatedly on one-shot timers created from the injected TimeProvider,
 * re-arming each job with a jittered delay only after its run finishes. Jobs are stored by unique
 * name; before Start they wait in the list, and afterwards Add arms them at once. Every run
 * updates per-entry counters and times under the shared _gate lock, which GetStatus copies out.
 * Dispose cancels the shared token and disposes the timers, after which runs and re-arming stop.
 */
using Microsoft.Extensions.Logging;

namespace TorviRo.Common.Fleet;

public sealed class PeriodicJobScheduler : IDisposable
{
    private readonly TimeProvider _time;
    private readonly Func<double> _nextUnit;
    private readonly ILogger? _logger;
    private readonly object _gate = new();
    private readonly List<Entry> _entries = new();
    private readonly CancellationTokenSource _cts = new();
    private bool _started;
    private bool _disposed;

    public PeriodicJobScheduler(TimeProvider time, Func<double>? nextUnit = null, ILogger? logger = null)
    {
        _time = time;
        // Without an injected source, the unit comes from Random.Shared, which yields values in
        // [0, 1).
        _nextUnit = nextUnit ?? (() => Random.Shared.NextDouble());
        _logger = logger;
    }

    /// <summary>
    /// The pure delay half of the contract. The jitter is symmetric and bounded:
    /// the factor derives from the unit with an affine map, so it is always in
    /// [1 - j, 1 + j] and has no discontinuity around 0.5.
    /// </summary>
    public static TimeSpan ComputeDelay(TimeSpan interval, double jitterFraction, double unit)
    {
        var j = double.IsNaN(jitterFraction) ? 0d : Math.Clamp(jitterFraction, 0d, 0.5d);
        var u = double.IsNaN(unit) ? 0.5d : Math.Clamp(unit, 0d, 1d);
        // With a 10 s interval and j = 0.2: a unit of 0.75 gives factor 1.1 (11 s), 0.5 gives
        // exactly 10 s, and 0 gives 0.9 (9 s).
        var factor = 1d + j * (2d * u - 1d);
        var delay = TimeSpan.FromTicks((long)(interval.Ticks * factor));

        // Tiny or negative intervals still yield at least 1 ms, so the timer never gets a zero
        // delay.
        return delay < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : delay;
    }

    public void Add(IPeriodicJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (job.Interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(job), "Interval must be positive.");
        }

        Entry entry;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Names are compared with ordinal string equality; a duplicate throws and leaves the
            // list unchanged.
            if (_entries.Any(e => e.Job.Name == job.Name))
            {
                throw new ArgumentException($"A job named '{job.Name}' is already registered.", nameof(job));
            }

            entry = new Entry(job);
            _entries.Add(entry);
            if (!_started)
            {
                // Not started yet, so Start will arm this entry from its snapshot.
                return;
            }
        }

        Arm(entry);
    }

    public void Start()
    {
        List<Entry> snapshot;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started)
            {
                return;
            }

            _started = true;
            // The copy lets arming run outside the lock while later Add calls change the list.
            snapshot = _entries.ToList();
        }

        foreach (var entry in snapshot)
        {
            Arm(entry);
        }
    }

    public IReadOnlyList<PeriodicJobStatus> GetStatus()
    {
        lock (_gate)
        {
            // Values are copied into records under the lock, so each status is consistent with
            // itself.
            return _entries.Select(e => new PeriodicJobStatus(
                e.Job.Name, e.RunCount, e.FailureCount, e.LastRunUtc, e.NextDueUtc)).ToList();
        }
    }

    public void Dispose()
    {
        List<Entry> snapshot;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            snapshot = _entries.ToList();
        }

        // Cancelling first lets running jobs see shutdown through their token before the timers go
        // away.
        _cts.Cancel();
        foreach (var entry in snapshot)
        {
            entry.Timer?.Dispose();
        }

        _cts.Dispose();
    }

    private void Arm(Entry entry)
    {
        // The random unit is drawn before the lock is taken.
        var delay = ComputeDelay(entry.Job.Interval, entry.Job.JitterFraction, _nextUnit());
        lock (_gate)
        {
            // A run that finishes after Dispose returns here, so it never re-arms.
            if (_disposed)
            {
                return;
            }

            entry.NextDueUtc = _time.GetUtcNow() + delay;
            if (entry.Timer is null)
            {
                // One-shot: a periodic ITimer would re-arm itself by its own cadence
                // and race against the explicit Change scheduled below.
                entry.Timer = _time.CreateTimer(_ => _ = RunAsync(entry), null, delay, Timeout.InfiniteTimeSpan);
            }
            else
            {
                entry.Timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private async Task RunAsync(Entry entry)
    {
        CancellationToken token;
        try
        {
            // Reading Token from an already disposed source throws, so a timer firing during
            // Dispose just returns.
            token = _cts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        var failed = false;
        try
        {
            // An OperationCanceledException counts as shutdown only when the shared token is
            // cancelled; such a run is neither counted nor re-armed.
            await entry.Job.RunAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return; // shutdown, not a failure
        }
        catch (Exception ex)
        {
            failed = true;
            _logger?.LogWarning(ex, "Periodic job {Job} failed; it will run again after its interval", entry.Job.Name);
        }

        lock (_gate)
        {
            entry.RunCount++;
            if (failed)
            {
                entry.FailureCount++;
            }

            entry.LastRunUtc = _time.GetUtcNow();
            // Stays null if Arm returns early after Dispose.
            entry.NextDueUtc = null;
        }

        // Re-arming only after completion keeps runs of one job from overlapping and measures the
        // interval from the end of each run.
        Arm(entry);
    }

    /// <summary>
    /// Mutable per-job state; counters, times and the timer are changed under _gate.
    /// </summary>
    private sealed class Entry
    {
        public Entry(IPeriodicJob job)
        {
            Job = job;
        }

        public IPeriodicJob Job { get; }

        public ITimer? Timer { get; set; }

        public int RunCount { get; set; }

        public int FailureCount { get; set; }

        public DateTimeOffset? LastRunUtc { get; set; }

        public DateTimeOffset? NextDueUtc { get; set; }
    }
}
