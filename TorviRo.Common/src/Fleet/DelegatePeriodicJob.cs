namespace TorviRo.Common.Fleet;

/// <summary>
/// Adapts a delegate to the scheduler's job contract.
/// </summary>
public sealed class DelegatePeriodicJob : IPeriodicJob
{
    /// <summary>
    /// Values are stored unchecked; the scheduler that reads Interval and JitterFraction decides
    /// which ranges it accepts.
    /// </summary>
    public DelegatePeriodicJob(string name, TimeSpan interval, double jitterFraction,
        Func<CancellationToken, Task> run)
    {
        Name = name;
        Interval = interval;
        JitterFraction = jitterFraction;
        _run = run;
    }

    private readonly Func<CancellationToken, Task> _run;

    public string Name { get; }

    public TimeSpan Interval { get; }

    public double JitterFraction { get; }

    /// <summary>
    /// Exceptions and cancellation from the delegate pass straight to the caller.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken) => _run(cancellationToken);
}
