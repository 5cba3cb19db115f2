/*
 * Reports asynchronously, as a yes-or-no answer, whether Privafen DNS is working.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TorviRo.Common.SafeInternet;

public interface IPrivafenDnsProbe
{
    Task<bool> IsPrivafenDnsWorkingAsync(CancellationToken ct = default);
}
