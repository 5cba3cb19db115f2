/*
 * Runs each named probe in turn, redacts its detail, and builds an upload from the results: a
 * summary made from the facts the probes added, plus the redacted sections keyed by probe name.
 * Each probe's status ends as ok or error, or stays unsupported when it answers null. A failing or
 * slow probe costs only its own section.
 */
using System.Text.Json.Nodes;

namespace TorviRo.Common.Diagnostics;

public sealed class DiagnosticsCollector
{
    private readonly TimeSpan _timeout;
    private IReadOnlyList<NamedProbe> _probes;
    private DiagnosticsRedactor _redactor;
    private TimeProvider _time;
    private IReadOnlySet<string> _trustedValues;

    public DiagnosticsCollector(IReadOnlyList<NamedProbe> probes, DiagnosticsRedactor redactor, TimeProvider time, TimeSpan? sectionTimeout = default!, IReadOnlySet<string> trustedValues = default!)
    {
        _probes = probes;
        _redactor = redactor;
        _time = time;
        _trustedValues = trustedValues;
        // With no timeout given, each probe gets 30 seconds.
        _timeout = sectionTimeout ?? TimeSpan.FromSeconds(30);
    }

    public async Task<DiagnosticsCollection> CollectAsync(CancellationToken ct = default)
    {
        var facts = new DiagnosticsFacts();
        // Every known section starts as unsupported, so a probe that is absent or returns null
        // still shows in the summary; a probe name outside SectionNames is added as a new key.
        var results = DiagnosticsSummaryBuilder.SectionNames.ToDictionary(n => n, _ => "unsupported", StringComparer.Ordinal);
        var sections = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var probe in _probes) {
            ct.ThrowIfCancellationRequested();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try {
                var token = timeout.Token;
                // WaitAsync gives up after the section timeout but does not stop the probe; the
                // catch cancels the linked token so the abandoned task is told to stop.
                var result = await Task.Run(() => probe.Run(token), token).WaitAsync(_timeout, ct);
                if (result is null) continue;
                var json = _redactor.Redact(result.Detail, _trustedValues) ?? new JsonObject();
                // Facts are applied only after redaction succeeds, so a section that ends in error
                // adds nothing to the summary.
                result.Facts?.Invoke(facts);
                sections[probe.Name] = json;
                results[probe.Name] = "ok";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                timeout.Cancel();
                results[probe.Name] = "error";
                // The error section carries only the exception type name, never its message; when
                // the caller's token is cancelled, the filter lets the exception propagate
                // instead.
                sections[probe.Name] = new JsonObject { ["error"] = ex.GetType().Name };
            }
        }
        return new DiagnosticsCollection(DiagnosticsSummaryBuilder.Build(facts, _time.GetUtcNow(), results), sections);
    }
}

/// <summary>One probe's answer: the detail section it uploads and the facts it adds to the summary.</summary>
public sealed record DiagnosticsSection(JsonNode? Detail, Action<DiagnosticsFacts>? Facts);

/// <summary>A probe under the section name it fills; a null answer leaves the section unsupported.</summary>
public sealed record NamedProbe(string Name, Func<CancellationToken, Task<DiagnosticsSection?>> Run);

/// <summary>What one collection gathered: the allow-listed summary and the redacted sections by name.</summary>
public sealed record DiagnosticsCollection(JsonObject Summary, IReadOnlyDictionary<string, JsonNode> Sections);
