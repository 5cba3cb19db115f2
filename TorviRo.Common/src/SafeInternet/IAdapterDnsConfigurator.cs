/*
 * Contract for pointing the network adapters' DNS at the given servers and for undoing that,
 * either back to automatic or to the original settings.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.SafeInternet;

public interface IAdapterDnsConfigurator
{
    Task ApplyDnsAsync(IReadOnlyList<IPAddress> servers, CancellationToken ct = default);

    Task RestoreAutomaticAsync(CancellationToken ct = default);

    Task RestoreOriginalAsync(CancellationToken ct = default);
}
