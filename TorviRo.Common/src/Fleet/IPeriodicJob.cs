namespace TorviRo.Common.Fleet;

/// <summary>
/// One periodically run job. The host owns timing, jitter and cancellation,
/// the job owns its work.
/// </summary>
public interface IPeriodicJob
{
    /// <summary>Stable, low-cardinality name for logs and metrics.</summary>
    string Name { get; }

    /// <summary>Nominal delay between consecutive runs of this job.</summary>
    TimeSpan Interval { get; }

    /// <summary>
    /// Uniform ± jitter applied to <see cref="Interval"/> after every run, as a
    /// fraction of it (0.10 == ±10%).
    /// </summary>
    double JitterFraction { get; }

    /// <summary>
    /// One run of the job, honouring cancellation.
    /// </summary>
    Task RunAsync(CancellationToken cancellationToken);
}
