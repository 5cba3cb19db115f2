using System.Linq;
using System.Text.Json.Nodes;

namespace TorviRo.Common.Diagnostics;

/// <summary>One recorded check-in attempt — Success / Unauthorized / Rejected / Unreachable.</summary>
public sealed record CheckInHistoryEntry(
    DateTimeOffset AtUtc, string Outcome, int? ExpectedRev);

/// <summary>
/// One received command (push or poll) and its local execution result.
/// <see cref="Done"/> is null when the command was received but execution
/// hasn't finished recording yet, or it's a kind we don't track execution for.
/// </summary>
public sealed record CommandHistoryEntry(
    DateTimeOffset AtUtc, string Id, string Kind, bool? Done, string? Detail);

/// <summary>
/// On-disk shape. Property names are part of the persisted-file contract — do
/// not rename.
/// </summary>
public sealed class DiagnosticsHistoryData
{
    public List<CheckInHistoryEntry> CheckIns { get; set; } = new();
    public List<CommandHistoryEntry> Commands { get; set; } = new();

    /// <summary>
    /// Last time a check-in attempt reached the server (status was
    /// "Success" — 200 or 204). Null until one happens.
    /// </summary>
    public DateTimeOffset? LastOkUtc { get; set; }

    /// <summary>Consecutive non-Success check-in attempts since <see cref="LastOkUtc"/>.</summary>
    public int FailedSinceOk { get; set; }

    /// <summary>Latest policy rev the server reported (expectedRev). Null until one happens.</summary>
    public int? ExpectedRev { get; set; }
}

/// <summary>
/// The agent's own local record of recent check-ins and received commands, so
/// a parent's support bundle can answer "is it checking in, what did it last
/// get, did it fail" without us having to ship logs off the device.
/// Bounded, and atomically persisted via
/// <see cref="AtomicJsonFile{T}"/> — never crashes were this unreadable (backs
/// up + resets, same as the rest of the agent's state files).
/// </summary>
public sealed class DiagnosticsHistory
{
    public const int CheckInCap = 20;
    public const int CommandCap = 30;

    /// <summary>
    /// Loads, trims, appends and saves all run under _gate, so a save never writes a list that
    /// another thread is changing.
    /// </summary>
    private readonly AtomicJsonFile<DiagnosticsHistoryData> _file;
    private readonly DiagnosticsHistoryData _data;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    public DiagnosticsHistory(string path, TimeProvider time, Action<string>? log = null)
    {
        _file = new AtomicJsonFile<DiagnosticsHistoryData>(path, log);
        // A file that can't be read comes back as a fresh instance, so the null checks below also
        // cover JSON that has no list properties.
        _data = _file.Load();
        _data.CheckIns ??= new();
        _data.Commands ??= new();
        _time = time;
    }

    public void RecordCheckIn(string outcome, int? expectedRev = null)
    {
        lock (_gate)
        {
            DateTimeOffset now = _time.GetUtcNow();
            _data.CheckIns.Add(new CheckInHistoryEntry(now, outcome, expectedRev));
            // The oldest entries are at the front, so trimming from index 0 keeps the newest
            // CheckInCap entries. For example, 21 entries lose one and 20 are left.
            if (_data.CheckIns.Count > CheckInCap)
                _data.CheckIns.RemoveRange(0, _data.CheckIns.Count - CheckInCap);

            // Only the exact string "Success" resets the counter. Any other outcome, including one
            // that isn't known, counts as a missed check-in.
            if (outcome == "Success")
            {
                _data.LastOkUtc = now;
                _data.FailedSinceOk = 0;
            }
            else
            {
                _data.FailedSinceOk++;
            }
            // A check-in without a rev keeps the last rev that was known instead of clearing it.
            if (expectedRev.HasValue)
                _data.ExpectedRev = expectedRev;

            // Every record writes the whole file again, which is why both lists stay capped.
            _file.Save(_data);
        }
    }

    /// <summary>
    /// Records a command's receipt (<paramref name="done"/> is null) and then,
    /// separately, its result (<paramref name="done"/> set once the executor
    /// actually finishes). Receipt-then-result for the same id are two entries,
    /// not one row updated — deliberately: both moments are real and visible in
    /// the history (a parent seeing "received" hours before "done" is useful,
    /// not noise), and it keeps this store trivially append-only.
    /// </summary>
    public void RecordCommand(string id, string kind, bool? done, string? detail)
    {
        // The values are capped before the duplicate check, so a long id is compared by its first
        // 64 characters. Two ids that only differ after that point count as the same id.
        id = Cap(id, 64);
        kind = Cap(kind, 32);
        detail = Cap(detail, 200);
        lock (_gate)
        {
            // Idempotent against a redelivery/duplicate (HTTP retry, or a poll
            // catching what a push just logged) — a command id already recorded
            // with the same outcome and detail adds nothing.
            bool duplicate = _data.Commands.Any(c =>
                c.Id == id && c.Done == done && c.Detail == detail);
            if (duplicate)
                return;

            _data.Commands.Add(
                new CommandHistoryEntry(_time.GetUtcNow(), id, kind, done, detail));
            if (_data.Commands.Count > CommandCap)
                _data.Commands.RemoveRange(0, _data.Commands.Count - CommandCap);
            _file.Save(_data);
        }
    }

    /// <summary>
    /// A null value passes through unchanged. Cutting by length can split a surrogate pair at the
    /// boundary.
    /// </summary>
    private static string? Cap(string? value, int max) =>
        value is not null && value.Length > max ? value[..max] : value;

    /// <summary>Copy of the current state — for health probes to read without holding the lock.</summary>
    public DiagnosticsHistoryData Snapshot()
    {
        lock (_gate)
        {
            // The lists are new copies, so callers can enumerate them while records keep being
            // added. The entries are immutable records, so sharing them is fine.
            return new DiagnosticsHistoryData
            {
                CheckIns = _data.CheckIns.ToList(),
                Commands = _data.Commands.ToList(),
                LastOkUtc = _data.LastOkUtc,
                FailedSinceOk = _data.FailedSinceOk,
                ExpectedRev = _data.ExpectedRev,
            };
        }
    }
}

/// <summary>
/// Probes that surface <see cref="DiagnosticsHistory"/> without owning the
/// capture itself. Both are pure local reads — no network.
/// </summary>
public static class DiagnosticsHistoryProbes
{
    public static IReadOnlyList<NamedProbe> Create(DiagnosticsHistory history) =>
    [
        new("checkInHistory", _ => Task.FromResult(CheckIns(history.Snapshot()))),
        new("commandHistory", _ => Task.FromResult(Commands(history.Snapshot()))),
    ];

    private static DiagnosticsSection CheckIns(DiagnosticsHistoryData data)
    {
        var entries = new JsonArray(data.CheckIns.Select(c => (JsonNode)new JsonObject
        {
            ["at"] = c.AtUtc.ToString("O"),
            ["outcome"] = c.Outcome,
            ["restrictionsRev"] = c.ExpectedRev,
        }).ToArray());

        var payload = new JsonObject { ["entries"] = entries };
        return new DiagnosticsSection(payload, facts =>
        {
            facts.CheckInKnown = true;
            facts.CheckInLastOkUtc = data.LastOkUtc;
            facts.CheckInMissed = data.FailedSinceOk;
            // The counter is checked first. After a success, an older failure may still be in the
            // list but must not be reported as the last error.
            CheckInHistoryEntry? lastFailure =
                data.CheckIns.LastOrDefault(c => c.Outcome != "Success");
            // If the failure that would match has been trimmed out by the cap (more than 20
            // misses), the error code stays null even though misses are counted.
            facts.CheckInLastErrorCode = data.FailedSinceOk > 0 && lastFailure is not null
                ? ErrorCode(lastFailure.Outcome)
                : null;
            facts.PolicyExpectedRev = data.ExpectedRev;
        });
    }

    private static DiagnosticsSection Commands(DiagnosticsHistoryData data)
    {
        var entries = new JsonArray(data.Commands.Select(c => (JsonNode)new JsonObject
        {
            ["at"] = c.AtUtc.ToString("O"),
            ["id"] = c.Id,
            ["kind"] = c.Kind,
            ["result"] = c.Done is null ? "received" : (c.Done.Value ? "done" : "failed"),
            ["detail"] = c.Detail,
        }).ToArray());

        // Commands add no facts, only the entry list.
        return new DiagnosticsSection(new JsonObject { ["entries"] = entries }, null);
    }

    private static string ErrorCode(string outcome) => outcome switch
    {
        "Unauthorized" => "UNAUTHORIZED",
        "Rejected" => "REJECTED",
        "NotSupported" => "NOT_SUPPORTED",
        _ => "UNREACHABLE",
    };
}
