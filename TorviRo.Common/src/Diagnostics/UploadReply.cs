using System.Net;
using System.Text.Json.Nodes;

namespace TorviRo.Common.Diagnostics;

/// <summary>What the backend answered to an upload or a command result.</summary>
public sealed record UploadReply(int Status, JsonObject? Body = null, TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Only 200 counts as success, so other 2xx codes are treated as not ok.
    /// </summary>
    public bool Ok => Status == (int)HttpStatusCode.OK;

    // Named getters over the JSON body; null when the field is absent or of
    // another type.
    public string? Code => Text("code");

    /// <summary>
    /// A missing body, a missing field, or a value of another JSON type all yield null.
    /// </summary>
    public string? Text(string name) => Body?[name] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>
    /// A fractional or out-of-range number also yields null.
    /// </summary>
    public long? Number(string name) => Body?[name] is JsonValue v && v.TryGetValue<long>(out long n) ? n : null;
}
