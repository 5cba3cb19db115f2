/*
 * Resolves the Privafen DNS server addresses into a read-only list of IP addresses.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.SafeInternet;

public interface IPrivafenDnsResolver
{
    Task<IReadOnlyList<IPAddress>> ResolvePrivafenDnsAsync(CancellationToken ct = default);
}
