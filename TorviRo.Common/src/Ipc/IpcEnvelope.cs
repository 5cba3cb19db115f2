using System.Text.Json;
using TorviRo.Common.Configuration;

namespace TorviRo.Common.Ipc;

/// <summary>
/// One message on the pipe: its kind, the parent session token (no request record carries one)
/// and the request, response or notification record as JSON.
/// </summary>
public sealed record IpcEnvelope
{
    public required string Kind { get; init; }

    public string? SessionToken { get; init; }

    public JsonElement Body { get; init; }

    public static IpcEnvelope Create<T>(string kind, T body, string? sessionToken = null) => new()
    {
        Kind = kind,
        SessionToken = sessionToken,
        Body = JsonSerializer.SerializeToElement(body, SectionPatcher.SerializerOptions),
    };

    public T BodyAs<T>() => Body.Deserialize<T>(SectionPatcher.SerializerOptions)
        ?? throw new InvalidDataException($"{Kind} came without a body.");
}

/// <summary>The framing both ends share: one JSON envelope per line.</summary>
public static class IpcFraming
{
    public static async Task WriteAsync(Stream stream, IpcEnvelope envelope, CancellationToken cancellationToken = default)
    {
        byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(envelope, SectionPatcher.SerializerOptions), (byte)'\n'];
        await stream.WriteAsync(line, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next envelope, or null once the other end has closed the pipe.</summary>
    public static async Task<IpcEnvelope?> ReadAsync(StreamReader reader, CancellationToken cancellationToken = default)
    {
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        return line is null ? null : JsonSerializer.Deserialize<IpcEnvelope>(line, SectionPatcher.SerializerOptions);
    }
}
