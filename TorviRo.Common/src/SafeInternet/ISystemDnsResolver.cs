/*
 * Looks up a host name's addresses; here the cancellation token is required, not optional.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.SafeInternet;

public interface ISystemDnsResolver
{
    Task<IReadOnlyList<IPAddress>> GetHostAddressesAsync(string hostName, CancellationToken ct);
}
