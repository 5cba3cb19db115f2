/*
 * Shared test helpers. An HTTP handler records each request with its body and answers through a
 * callback. A TimeProvider has a time that tests set by hand. An executor records each kind and
 * reports success. There is also a per-test temp file path and a command signer, which builds an
 * ES256-signed compact envelope that the command verifier checks against the same ECDSA key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviRo.Common.Commands;

namespace TorviRo.Common.Tests.ServiceJobs;

/// <summary>Answers like the server would, and keeps what the client sent.</summary>
sealed class StubHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before answering so tests can inspect it afterwards; a request without
        // content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Sent.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

sealed class Clock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    /// <summary>
    /// Only GetUtcNow is overridden, so code that reads time through this provider sees exactly
    /// Now.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}

sealed class Executor(List<string> ran) : ICommandExecutor
{
    public (bool Ok, string Message) Execute(string kind)
    {
        ran.Add(kind);
        // The detail is the kind plus "ed", which is how lock yields locked in the fleet check-in
        // test.
        return (true, kind + "ed");
    }
}

static class TestKit
{
    /// <summary>
    /// A fresh GUID per call gives each test its own state file.
    /// </summary>
    public static string TempPath() => Path.Combine(Path.GetTempPath(), "torviro-" + Guid.NewGuid() + ".json");

    /// <summary>A command envelope signed the way the control plane signs it.</summary>
    public static string Sign(ECDsa key, object claims)
    {
        // Base64url without padding, the encoding JWS uses for each segment.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "kcmd" }));
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(claims));
        // The signature is r and s concatenated at fixed width (64 bytes for P-256), the form
        // ES256 expects.
        var sig = key.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return head + "." + body + "." + B64(sig);
    }
}
