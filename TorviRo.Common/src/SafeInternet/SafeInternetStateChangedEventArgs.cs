namespace TorviRo.Common.SafeInternet;

/// <summary>The Safe Internet status a state change moved to.</summary>
public sealed class SafeInternetStateChangedEventArgs(SafeInternetStatus status) : EventArgs
{
    public SafeInternetStatus Status { get; } = status;
}

/// <summary>The Safe Internet state with the time it was last checked.</summary>
public sealed record SafeInternetStatus(SafeInternetState State, DateTimeOffset? LastCheckedUtc = null, string? Detail = null);
