/*
 * Runs the requests of one diagnostics upload session: opening it with the request's ticket,
 * reading the committed size and state, putting one byte range at an offset, and completing with
 * size, SHA-256 and summary. The last three send the token the caller passes as their bearer. All
 * of them go through SendAsync, which keeps the status code, any JSON-object body and a
 * Retry-After delta, and turns transport failures and timeouts into a status-0 reply instead of
 * throwing.
 */
namespace TorviRo.Common.Diagnostics;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>HTTPS client for one diagnostics upload session (no redirects).</summary>
public sealed class DiagnosticsUploadClient
{
    private readonly HttpClient _http;

    public DiagnosticsUploadClient(HttpMessageHandler handler, TimeSpan? timeout = null)
    {
        // With disposeHandler false, disposing this client leaves the handler alone, so the caller
        // keeps ownership of it. Without a timeout argument, each request gets 150 seconds.
        _http = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(150),
        };
    }

    /// <summary>The server-issued upload URL, validated before building any request.</summary>
    public static bool IsAllowedUrl(string url, string requestId)
    {
        // Only absolute https URLs pass, or plain http when the host is loopback. Any other scheme
        // fails before the path is looked at.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            return false;
        }

        // User info, a query or a fragment rejects the URL. The path must end, compared ordinally,
        // with the diagnostics segment plus this exact request id, so a URL issued for another id
        // fails.
        return uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && uri.AbsolutePath.EndsWith("/api/device/diagnostics/" + requestId, StringComparison.Ordinal);
    }

    /// <summary>Create (or resume) the upload session.</summary>
    public Task<UploadReply> OpenSessionAsync(DiagnosticsRequest request, CancellationToken ct) =>
        SendAsync(
            HttpMethod.Post,
            request.UploadUrl + "/session",
            request.Ticket,
            Json(new JsonObject { ["dev"] = request.Dev }),
            ct);

    /// <summary>Query the receipt: committed size + state. Nothing is re-transmitted.</summary>
    public Task<UploadReply> StatusAsync(DiagnosticsRequest request, string token, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, request.UploadUrl + "/status", token, content: null, ct);

    /// <summary>Commit one part at an explicit offset.</summary>
    public Task<UploadReply> PutPartAsync(
        DiagnosticsRequest request,
        string token,
        long offset,
        byte[] bundle,
        int count,
        CancellationToken ct)
    {
        // The checked cast throws OverflowException for an offset above int.MaxValue before any
        // request is built. The content is the count bytes starting at offset.
        var content = new ByteArrayContent(bundle, checked((int)offset), count);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Headers.ContentLength = count;
        return SendAsync(
            HttpMethod.Put,
            $"{request.UploadUrl}/parts?offset={offset}",
            token,
            content,
            ct);
    }

    /// <summary>Commit the upload once every byte is sent.</summary>
    public Task<UploadReply> CompleteAsync(
        DiagnosticsRequest request,
        string token,
        long size,
        string sha256,
        string summaryJson,
        CancellationToken ct) =>
        SendAsync(
            HttpMethod.Post,
            request.UploadUrl + "/complete",
            token,
            Json(new JsonObject
            {
                ["size"] = size,
                ["sha256"] = sha256,
                ["summary"] = JsonNode.Parse(summaryJson),
            }),
            ct);

    private static StringContent Json(JsonObject body) =>
        new(body.ToJsonString(), Encoding.UTF8, "application/json");

    private async Task<UploadReply> SendAsync(
        HttpMethod method,
        string url,
        string bearer,
        HttpContent? content,
        CancellationToken ct)
    {
        try
        {
            using var message = new HttpRequestMessage(method, url) { Content = content };
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using HttpResponseMessage response = await _http.SendAsync(message, ct);
            string text = await response.Content.ReadAsStringAsync(ct);
            JsonObject? body = null;
            try
            {
                // Valid JSON that is not an object, such as an array, also leaves body null
                // through the as cast.
                body = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                // A non-JSON body leaves the reply without a body.
            }

            // Only a Retry-After given as a delta is kept. The date form arrives as null.
            return new UploadReply((int)response.StatusCode, body, response.Headers.RetryAfter?.Delta);
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            || exception is IOException
            || exception is FormatException
            || (exception is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Timeouts surface as OperationCanceledException while ct is not cancelled, and they
            // land here too. Cancellation the caller requested still propagates.
            return new UploadReply(0, null, null);
        }
    }
}

/// <summary>Outcome of an upload.</summary>
public sealed record UploadResult(bool Done, string? Detail = null);
