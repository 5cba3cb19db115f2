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

/// <summary>
/// The accepted request being worked on, with the upload session it holds and the bundle it
/// sends; persisted so an upload resumes after a restart.
/// </summary>
public sealed class DiagnosticsJob
{
    /// <summary>Null only in a damaged state file, which the store drops.</summary>
    public DiagnosticsRequest Request { get; set; } = null!;
    public DateTimeOffset AcceptedUtc { get; set; }
    public string? UploadToken { get; set; }
    public DateTimeOffset UploadTokenExpiresUtc { get; set; }
    public int ChunkSize { get; set; }
    /// <summary>Lower-case hex SHA-256 of the bundle, set once the bundle is built.</summary>
    public string? BundleSha256 { get; set; }
    /// <summary>The summary object sent with the completed upload, as JSON text.</summary>
    public string? SummaryJson { get; set; }

    /// <summary>A copy callers may read while the coordinator keeps changing the original.</summary>
    public DiagnosticsJob Clone() => (DiagnosticsJob)MemberwiseClone();
}
