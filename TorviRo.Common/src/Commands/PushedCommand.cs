using System.Text;
using System.Text.Json;

namespace TorviRo.Common.Commands;

/// <summary>
/// The wire shape the control plane pushes to a device, whatever the opaque
/// content is: <c>{ "id", "kind", "blob" }</c>.
/// </summary>
public static class PushedCommand
{
    /// <summary>
    /// The payload cap.
    /// </summary>
    public const int MaxBytes = 16 * 1024;

    /// <summary>
    /// Parses the pushed payload, or <c>null</c> when it is malformed or the
    /// required members are missing — never an exception for bad input, because the
    /// payload arrives over a socket the agent does not control.
    /// </summary>
    public static IncomingCommand? TryParse(ReadOnlySpan<byte> payload)
    {
        // Size is checked before parsing so an oversized payload is never buffered into a
        // document.
        if (payload.Length == 0 || payload.Length > MaxBytes)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payload.ToArray());
            var root = document.RootElement;
            // A JSON array or scalar is valid JSON but not a command.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var id = StringMember(root, "id");
            var kind = StringMember(root, "kind");
            var blob = StringMember(root, "blob");

            // `id` is bounded to 64 characters.
            if (string.IsNullOrEmpty(id) || id.Length > 64
                || string.IsNullOrEmpty(kind)
                || string.IsNullOrEmpty(blob))
            {
                // Empty strings are rejected like missing members.
                return null;
            }

            return new IncomingCommand(id, kind, blob);
        }
        // GetString throws InvalidOperationException for an escaped lone surrogate, which the
        // parser accepts.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The subject for one device's pushed commands; it embeds the environment.
    /// </summary>
    public static string? Subject(string env, string? deviceId)
    {
        // Only letters and digits make up a device id: wildcards, separators and
        // newlines are rejected.
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Any(c => !char.IsLetterOrDigit(c)))
            return null;
        // The device id is checked for letters and digits only, but env is inserted unchecked.
        return $"privafen.{env}.{deviceId}.cmd";
    }

    private static string? StringMember(JsonElement root, string name)
    {
        // Non-string members such as numbers or null are treated as absent.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
}
