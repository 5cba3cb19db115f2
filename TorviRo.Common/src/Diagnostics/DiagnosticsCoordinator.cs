/*
 * Keeps at most one diagnostics job active and a bounded list of finished outcomes, saving the
 * whole state through the store after each change. A worker waits on WaitForWorkAsync, reports
 * progress through Update and ends with Finish, and these calls only act when they name the active
 * id. Terminal acks stay in the finished list until MarkDelivered confirms them. All state access
 * goes through one lock.
 */
using TorviRo.Common.Commands;

namespace TorviRo.Common.Diagnostics;

public sealed class DiagnosticsCoordinator : IDiagnosticsSink, IDeferredAckSource
{
    /// <summary>
    /// AddOutcome drops the oldest outcomes beyond 512 even if their ack was never delivered.
    /// </summary>
    private const int FinishedCap = 512;

    private readonly IDiagnosticsStateStore _store;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly DiagnosticsState _state;
    private readonly object _gate = new();
    /// <summary>
    /// Starts at zero and gains one count per accepted request.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    public event EventHandler<DiagnosticsRequest>? Accepted;

    public DiagnosticsCoordinator(IDiagnosticsStateStore store, TimeProvider time, Action<string>? log = null)
    {
        _store = store;
        _time = time;
        _log = log;
        _state = store.Load();
    }

    public DiagnosticsJob? ActiveJob { get { lock (_gate) return _state.Active?.Clone(); } }
    public bool IsActive(string id) { lock (_gate) return _state.Active?.Request.Id == id; }
    public bool Knows(string id) { lock (_gate) return _state.Active?.Request.Id == id || _state.Finished.Any(f => f.Id == id); }

    /// <summary>
    /// Returns a terminal ack only for a request the parent should hear about immediately:
    /// a finished replay, or one already superseded by a newer request. A newer request takes
    /// over and the active one is answered as superseded when it ends — exactly one superseded
    /// ack, whichever way this call resolves.
    /// </summary>
    public CommandAck? Accept(DiagnosticsRequest request)
    {
        lock (_gate) {
            var finished = _state.Finished.FirstOrDefault(f => f.Id == request.Id);
            if (finished is not null) return new CommandAck(finished.Id, finished.Done, finished.Detail);
            var active = _state.Active;
            if (active is not null) {
                // A repeat of the active request gets no ack now; its result arrives when it
                // finishes.
                if (active.Request.Id == request.Id) return null;
                if (request.ExpiresUtc < active.Request.ExpiresUtc) {
                    // The incoming request is older; it has already lost. The active job keeps running.
                    AddOutcome(new DiagnosticsOutcome(request.Id, false, "superseded", request.ExpiresUtc, false));
                    Save();
                    return new CommandAck(request.Id, false, "superseded");
                }
                // A newer request wins: the running job's superseded outcome is stored now, and a
                // later Finish for its id is ignored because it is no longer active.
                AddOutcome(new DiagnosticsOutcome(active.Request.Id, false, "superseded", active.Request.ExpiresUtc, false));
            }
            _state.Active = new DiagnosticsJob { Request = request, AcceptedUtc = _time.GetUtcNow() };
            Save();
        }
        _log?.Invoke($"Diagnostics request {request.Id} accepted (scope {request.Scope})");
        // Signal and event run outside the lock; a throwing Accepted handler is logged by type
        // name and does not undo acceptance.
        _signal.Release();
        try { Accepted?.Invoke(this, request); } catch (Exception ex) { _log?.Invoke("Diagnostics notice failed: " + ex.GetType().Name); }
        return null;
    }

    public Task WaitForWorkAsync(CancellationToken ct) => _signal.WaitAsync(ct);

    public bool Update(string id, Action<DiagnosticsJob> change)
    {
        lock (_gate) {
            // Returns false once the job has been finished or superseded, so a stale worker cannot
            // write into a newer job.
            if (_state.Active?.Request.Id != id) return false;
            change(_state.Active);
            Save();
            return true;
        }
    }

    public void Finish(string id, bool done, string detail)
    {
        lock (_gate) {
            if (_state.Active?.Request.Id != id) return;
            AddOutcome(new DiagnosticsOutcome(id, done, detail, _state.Active.Request.ExpiresUtc, false));
            _state.Active = null;
            Save();
        }
        _log?.Invoke($"Diagnostics request {id} finished ({(done ? "uploaded" : "failed: " + detail)})");
    }

    public IReadOnlyList<CommandAck> UndeliveredAcks()
    {
        lock (_gate) {
            var now = _time.GetUtcNow();
            var acks = new List<CommandAck>();
            // Outcomes are offered until 24 hours after their request expiry; a request expiring
            // at 10:00 stops being resent at 10:00 the next day.
            acks.AddRange(_state.Finished
                .Where(f => !f.AckDelivered && now < f.ExpiresUtc + TimeSpan.FromHours(24))
                .Select(f => new CommandAck(f.Id, f.Done, f.Detail)));
            return acks;
        }
    }

    public void MarkDelivered(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet(StringComparer.Ordinal);
        lock (_gate) {
            var changed = false;
            for (var i = 0; i < _state.Finished.Count; i++) {
                if (!_state.Finished[i].AckDelivered && set.Contains(_state.Finished[i].Id)) {
                    _state.Finished[i] = _state.Finished[i] with { AckDelivered = true };
                    changed = true;
                }
            }
            if (changed) Save();
        }
    }

    private void AddOutcome(DiagnosticsOutcome outcome)
    {
        var now = _time.GetUtcNow();
        // Pruning drops any earlier outcome for the same id, anything 24 hours past expiry, and
        // delivered outcomes once expiry plus the five-minute leeway has passed.
        _state.Finished.RemoveAll(f => f.Id == outcome.Id
            || now >= f.ExpiresUtc + TimeSpan.FromHours(24)
            || (f.AckDelivered && now >= f.ExpiresUtc + DiagnosticsContract.ExpiryLeeway));
        _state.Finished.Add(outcome);
        // The list is in insertion order, so trimming from index 0 removes the oldest; with 513
        // entries one is removed.
        if (_state.Finished.Count > FinishedCap)
            _state.Finished.RemoveRange(0, _state.Finished.Count - FinishedCap);
    }

    private void Save() => _store.Save(_state);
}
