using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using TorviRo.Common.SafeInternet;

namespace TorviRo.Common.Ipc;
