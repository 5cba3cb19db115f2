namespace TorviRo.Common.Diagnostics;

/// <summary>
/// Everything the diagnostics feature keeps between runs.
///
/// Shape invariants, kept by the store rather than re-derived at every read site:
///   - a non-null <see cref="Active"/> always carries a request. A record without
///     one is not left half-applied, it is dropped.
///   - <see cref="Finished"/> is never null.
/// </summary>
public sealed class DiagnosticsState
{
    /// <summary>The job running now, if any.</summary>
    public DiagnosticsJob? Active { get; set; }

    /// <summary>Jobs that already ended.</summary>
    public List<DiagnosticsOutcome> Finished { get; set; } = [];
}
