using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorviRo.Common.Diagnostics;

/// <summary>
/// Strips personal data and secrets from a section before it leaves the machine: a value under a
/// secret-sounding name is dropped whole, and e-mail addresses, the user name in profile paths, IP
/// addresses and token-like strings are masked in every other string. A string that is one of the
/// trusted values stays as it is.
/// </summary>
public sealed class DiagnosticsRedactor
{
    private const string Mask = "[redacted]";

    private static readonly Regex SecretName = new(
        "token|secret|password|passwd|credential|cookie|authorization|apikey|privatekey|^pin$|ticket",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Personal = new(
        @"[\w.+-]+@[\w-]+(\.[\w-]+)+|(?<=[\\/]Users[\\/])[^\\/""]+|\b\d{1,3}(\.\d{1,3}){3}\b|\b[A-Za-z0-9_\-]{32,}(\.[A-Za-z0-9_\-]+)*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A redacted copy of <paramref name="detail"/>; the original is left untouched.</summary>
    public JsonNode? Redact(JsonNode? detail, IReadOnlySet<string>? trustedValues)
    {
        switch (detail)
        {
            case JsonObject o:
                var copy = new JsonObject();
                foreach (var (name, value) in o)
                    copy[name] = SecretName.IsMatch(name) && value is not null ? Mask : Redact(value, trustedValues);
                return copy;
            case JsonArray a:
                return new JsonArray(a.Select(n => Redact(n, trustedValues)).ToArray());
            case JsonValue v when v.TryGetValue(out string? text):
                return trustedValues?.Contains(text) == true ? text : Personal.Replace(text, Mask);
            default:
                return detail?.DeepClone();
        }
    }
}
