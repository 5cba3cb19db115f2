using TorviRo.Common.Commands;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Diagnostics;
using TorviRo.Common.Sync;

namespace TorviRo.Common.Posture;

/// <summary>
/// Reports posture on a server-guided schedule and runs fleet commands once per id across check-in
/// and push; the ack buffer and the memo share one lock.
/// </summary>
public sealed class FleetPostureReporter : IPostureReporter
{
    // Posture is collected at most once per interval; the check-in itself still goes out every cycle
    // with the last collected posture.
    public static readonly TimeSpan Interval = PrivafenIdPollingSchedule.BaseInterval;

    /// <summary>Rest after the server answers that check-in v2 is not supported.</summary>
    public static readonly TimeSpan NotSupportedBackoff = TimeSpan.FromHours(1);

    public static readonly TimeSpan NotSupportedJitter = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan StartupJitter = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxServerHint = TimeSpan.FromMinutes(15);

    private readonly PostureCollector _collector;
    private readonly FleetCheckInV2Client _client;
    private readonly TimeProvider _time;
    private readonly PostureEnforcer? _enforcer;
    private readonly CommandRunner? _commands;
    private readonly Action<string>? _setDeviceId;
    private readonly Action<string>? _log;
    private readonly IDeferredAckSource? _deferredAcks;
    private readonly DiagnosticsHistory? _history;
    private volatile PushCredentials? _pushCredentials;

    private readonly Random _random;
    private DateTimeOffset? _nextDue;
    private DateTimeOffset _nextPostureDue;
    private DevicePosture? _lastPosture;
    /// <summary>Acks that have a handler result but no 200/422 yet — relayed on the next check-in ("at least once", spec §4.3).</summary>
    private IReadOnlyList<CommandAck> _pendingAcks = Array.Empty<CommandAck>();
    private int _consecutiveFailures;

    // Fleet commands arrive in two modes: relayed by the cadence check-in, or pushed. The same command can
    // come through both, so the reporter remembers acks by command id and runs each id once. The cache is
    // bounded: a command is in flight for minutes and ids are unique, so FIFO eviction cannot re-run anything live.
    private readonly object _gate = new();
    private readonly Dictionary<string, CommandAck> _handled = new();
    private readonly Queue<string> _handledOrder = new();
    private const int HandledCap = 64;

    public FleetPostureReporter(
        PostureCollector collector,
        FleetCheckInV2Client client,
        TimeProvider time,
        PostureEnforcer? enforcer = null,
        CommandRunner? commands = null,
        Action<string>? setDeviceId = null,
        Action<string>? log = null,
        Random? random = null,
        IDeferredAckSource? deferredAcks = null,
        DiagnosticsHistory? history = null)
    {
        _collector = collector; _client = client; _time = time;
        _enforcer = enforcer; _commands = commands; _setDeviceId = setDeviceId; _log = log;
        _deferredAcks = deferredAcks;
        _history = history;
        Requirements = new(false, false);
        LastActions = Array.Empty<EnforcementAction>();
        _random = random ?? Random.Shared;
        _nextPostureDue = DateTimeOffset.MinValue;
    }

    public PostureRequirements Requirements { get; private set; }

    /// <summary>Enforcement actions from the last cycle that enforced anything.</summary>
    public IReadOnlyList<EnforcementAction> LastActions { get; private set; }

    /// <summary>
    /// Device id and access token from the last cycle that had both. Null until then.
    /// </summary>
    public PushCredentials? PushCredentials => _pushCredentials;

    public void SetRequirements(PostureRequirements requirements) => Requirements = requirements;

    public void HandlePushedCommand(IncomingCommand command)
    {
        // No runner means there is nothing to do with a command at all — and nothing to ack it WITH.
        if (_commands is null) return;

        IReadOnlyList<CommandAck> acks;
        lock (_gate)
        {
            acks = RunDeduped(new[] { command }, pushed: true);

            // One lock for both buffers, so a push landing mid check-in cannot lose its ack.
            //
            // A rejection is NOT collected: it changed nothing, and it still rides the next check-in's
            // pull list.
            var report = acks.Where(a => !CommandRunner.IsRejection(a)).ToList();
            // Keeps the pending list at 4 entries, as on the check-in path; a fresh ack for an id
            // replaces the older one.
            _pendingAcks = _pendingAcks
                .Where(a => report.All(n => n.Id != a.Id))
                .Concat(report)
                .Take(4)
                .ToList();
        }

        // An empty list means the runner gave back no ack for this command yet; diagnostics are
        // labelled apart because they are never memoised.
        var detail = acks.Count == 0
            ? command.Kind == "collect_diagnostics" ? "no ack yet" : "no ack"
            : string.Join("; ", acks.Select(a => (a.Done ? "done" : "failed") + (string.IsNullOrEmpty(a.Detail) ? "" : ": " + a.Detail)));
        _log?.Invoke($"Fleet command pushed: {command.Kind} {command.Id} handled ({detail})");
    }

    /// <summary>
    /// Run the command through the per-command memo. Everything shared by both modes lives here: a command is
    /// executed once per id no matter which mode delivered it first, and the diagnostics history records
    /// every delivery.
    /// </summary>
    private IReadOnlyList<CommandAck> RunDeduped(IEnumerable<IncomingCommand> incoming, bool pushed = false)
    {
        var acks = new List<CommandAck>();

        var fresh = new List<IncomingCommand>();
        foreach (var c in incoming)
        {
            // A memoised id returns its stored ack without running again; this is what makes a
            // command run once when it comes by both push and check-in.
            if (_handled.TryGetValue(c.Id, out var seen)) acks.Add(seen);
            else fresh.Add(c);
        }
        if (fresh.Count > 0)
        {
            foreach (var a in _commands!.Run(fresh))
            {
                acks.Add(a);

                // A diagnostics bundle is NEVER memoised — every delivery runs it again.
                if (fresh.Any(c => c.Id == a.Id && c.Kind == "collect_diagnostics")) continue;

                // A rejection of a pushed command is NOT memoised either: it changed nothing on the device,
                // so a later delivery may run it again.
                if (pushed && CommandRunner.IsRejection(a)) continue;

                // A repeated id only overwrites its ack and is not queued twice, so the queue
                // holds each id once and eviction stays FIFO.
                if (_handled.TryAdd(a.Id, a)) _handledOrder.Enqueue(a.Id);
                else _handled[a.Id] = a;
            }
            while (_handledOrder.Count > HandledCap) _handled.Remove(_handledOrder.Dequeue());
        }

        // History gets an entry for every delivery, memo hits included; a missing ack is recorded
        // with a null result.
        foreach (var c in incoming)
        {
            var a = acks.FirstOrDefault(a => a.Id == c.Id);
            _history?.RecordCommand(c.Id, c.Kind, a?.Done, a?.Detail);
        }

        return acks;
    }

    public async Task ReportAsync(string? accessToken, string? uniqueDeviceId, string agentVersion, CancellationToken ct = default)
    {
        // Remembered once we have an access token and a device id.
        if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(uniqueDeviceId))
            _pushCredentials = new PushCredentials(uniqueDeviceId, accessToken);

        var now = _time.GetUtcNow();
        // The first call only picks a start time up to 60 s ahead, so devices starting together
        // spread out; until then every call returns at once.
        _nextDue ??= now + TimeSpan.FromSeconds(_random.NextDouble() * StartupJitter.TotalSeconds);
        if (now < _nextDue) return;

        try
        {
            DevicePosture? posture = _lastPosture;
            // Posture is collected again only when none exists yet or the interval has passed; in
            // between the cached posture is sent.
            if (posture is null || now >= _nextPostureDue)
            {
                posture = _collector.Collect();
                if (_enforcer is not null && (Requirements.Firewall || Requirements.AntivirusRealtime))
                {
                    var actions = _enforcer.Enforce(posture, Requirements);
                    LastActions = actions;

                    // Re-collect when ANY fix was attempted — not only on success. A refused
                    // command never flips the state it enforces, and the reported posture must
                    // still reflect what the device really is.
                    if (actions.Any(a => a.Attempted))
                    {
                        foreach (var action in actions.Where(a => a.Attempted))
                            _log?.Invoke("Fleet posture enforcement: " + action.Setting + " " + (action.Succeeded ? "fixed" : "failed: " + action.Error));
                        posture = _collector.Collect();
                    }
                }
                _lastPosture = posture;
                _nextPostureDue = now + Interval;
            }

            // Up to 4 to the platform per POST (spec hard bound); the rest stay pending.
            var deferred = _deferredAcks?.UndeliveredAcks() ?? Array.Empty<CommandAck>();
            IReadOnlyList<CommandAck> sent;
            lock (_gate)
            {
                // Deferred acks come first and win duplicate ids, because DistinctBy keeps the
                // first; at most 4 are sent and the rest wait for a later check-in.
                sent = deferred.Concat(_pendingAcks).DistinctBy(a => a.Id).Take(4).ToList();
            }

            var result = await _client.CheckInAsync(accessToken, uniqueDeviceId, agentVersion, posture, ct, sent).ConfigureAwait(false);
            _history?.RecordCheckIn(result.Outcome.ToString(), result.RestrictionsRev);

            if (result.Outcome == CheckInV2Outcome.Success)
            {
                // Acks are cleared only after an Ok answer, so a failed or unsupported POST sends
                // the same acks again next time.
                _deferredAcks?.MarkDelivered(sent.Select(a => a.Id));
                lock (_gate)
                {
                    // Only ids that were actually sent are dropped; an ack added by a push during
                    // the await stays pending.
                    _pendingAcks = _pendingAcks.Where(a => sent.All(n => n.Id != a.Id)).ToList();
                }
                if (result.DeviceId is not null) _setDeviceId?.Invoke(result.DeviceId);

                // Execute commands only on a committed POST. Dedupe happens in RunDeduped.
                if (_commands is not null && result.Commands is { Count: > 0 })
                {
                    // Whole block under the gate: a push for one of these ids arriving mid-execution
                    // would otherwise pass the memo (not cached yet) and run a second time.
                    lock (_gate)
                    {
                        var acks = RunDeduped(result.Commands);
                        foreach (var r in acks)
                            _log?.Invoke($"Fleet command relayed: {r.Id} handled ({(r.Done ? "done" : "failed")}{(string.IsNullOrEmpty(r.Detail) ? "" : ": " + r.Detail)})");
                        // New acks replace pending ones with the same id and go last, so once the
                        // list holds more than 4, Take(4) drops the newest.
                        _pendingAcks = _pendingAcks
                            .Where(a => acks.All(n => n.Id != a.Id)).Concat(acks).Take(4).ToList();
                    }
                }
            }
            _log?.Invoke($"Fleet posture check-in v2: {result.Outcome} (posture status {result.PostureStatus ?? "-"}, {result.Commands?.Count ?? 0} command(s))");

            if (result.Outcome is not (CheckInV2Outcome.Success or CheckInV2Outcome.NotSupported))
            {
                // Failures raise the backoff step; only Ok or NotSupported reset the count.
                _nextDue = now + Failure();
            }
            else
            {
                _consecutiveFailures = 0;

                // On success the server's poll hint decides the next check-in. NotSupported gets a much longer,
                // jittered rest so the cohort spreads.
                _nextDue = now + (result.Outcome == CheckInV2Outcome.Success
                    ? Poll(result)
                    : NotSupportedBackoff + TimeSpan.FromSeconds(_random.NextDouble() * NotSupportedJitter.TotalSeconds));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log?.Invoke("Fleet posture check-in v2 failed: " + ex.GetType().Name + ": " + ex.Message);
            _nextDue = now + Failure();
        }
    }

    private TimeSpan Poll(CheckInV2Result r)
    {
        // The hint counts from the time of this check-in, and posture already waits Interval. With
        // a 5 min Interval a 600 s hint waits 5 more minutes, a 3600 s hint is capped at 15 min
        // and waits 10, and a missing or short hint waits nothing extra.
        if (r.PollSeconds is not int seconds || TimeSpan.FromSeconds(seconds) <= Interval) return TimeSpan.Zero;
        return TimeSpan.FromSeconds(Math.Min(seconds, MaxServerHint.TotalSeconds)) - Interval;
    }

    private TimeSpan Failure() => PrivafenIdPollingSchedule.NextBackoff(++_consecutiveFailures, _random);
}
