namespace TorviRo.Common.Security;

/// <summary>
/// A parent-PIN attempt that has already been counted. It has no public
/// constructor, so it cannot be created outside this assembly.
/// </summary>
public sealed class CountedAttempt
{
    /// <summary>
    /// Internal, so only code in this assembly that has recorded the attempt can create one.
    /// </summary>
    internal CountedAttempt(PinUnlockResult miss)
    {
        Miss = miss;
    }

    /// <summary>
    /// The miss this recording produced. A caller showing "wrong PIN" reads this
    /// rather than recording the attempt a second time.
    /// </summary>
    internal PinUnlockResult Miss { get; }
}
