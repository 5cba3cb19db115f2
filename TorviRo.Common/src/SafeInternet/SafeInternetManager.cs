using System.Buffers;
using System.Net.Http;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using TorviRo.Common.Protection;

namespace TorviRo.Common.SafeInternet;
