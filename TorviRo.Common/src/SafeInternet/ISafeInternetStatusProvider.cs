using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.SafeInternet;

/// <summary>
/// Read-only UI contract for Guard Safe Internet.
/// </summary>
public interface ISafeInternetStatusProvider
{
    /// <summary>
    /// Listeners get state through the event args; GetStatus gives the same data on demand.
    /// </summary>
    event EventHandler<SafeInternetStateChangedEventArgs>? StateChanged;

    SafeInternetStatus GetStatus();

    Task CheckNowAsync(CancellationToken ct = default);
}
