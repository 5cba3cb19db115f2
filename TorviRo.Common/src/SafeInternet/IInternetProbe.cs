/*
 * Answers asynchronously, and can be cancelled, whether the internet is reachable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.SafeInternet;

public interface IInternetProbe
{
    Task<bool> IsInternetReachableAsync(CancellationToken ct = default);
}
