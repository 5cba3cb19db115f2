using Microsoft.Extensions.Logging;

namespace TorviRo.Common.SafeInternet;
