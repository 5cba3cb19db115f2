namespace TorviRo.Common.Time;

/// <summary>
/// Monotonic millisecond tick source.
/// </summary>
public interface ITickSource
{
    /// <summary>
    /// Use differences between two reads, not the absolute value. For example, 1500 minus 1000
    /// gives 500 ms elapsed.
    /// </summary>
    long GetMonotonicMilliseconds();
}
