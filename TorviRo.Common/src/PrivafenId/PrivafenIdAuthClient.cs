using System.Buffers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviRo.Common.PrivafenId.Mapping;
using TorviRo.Common.Sync;

namespace TorviRo.Common.PrivafenId;
