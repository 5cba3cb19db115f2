/*
 * Resolves a domain to its IP addresses asynchronously as a read-only list; the cancellation token
 * is optional.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.WebsiteBlocking;

public interface IDomainIpResolver
{
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string domain, CancellationToken ct = default);
}
