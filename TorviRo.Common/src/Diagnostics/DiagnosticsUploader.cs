/*
 * Drives a resumable upload of an in-memory bundle until the store confirms it, a reply rules out
 * any retry, the request expires, or the coordinator drops the job. Each pass re-reads the
 * coordinator's active job and opens a session when no usable token is cached. It stores the
 * token, its expiry and the chunk size back through the coordinator, asks the server for its
 * committed offset, and puts parts from there. Once the offset reaches the bundle length, it
 * completes. Other failures wait with a failure-driven delay before the next pass.
 */
namespace TorviRo.Common.Diagnostics;

using System.Globalization;
using TorviRo.Common.Sync;

/// <summary>
/// The resumable upload loop the agent runs after the bundle is collected.
/// </summary>
public sealed class DiagnosticsUploader
{
    /// <summary>Hard ceiling for any part.</summary>
    public const int MaxPartBytes = 4 * 1024 * 1024;

    /// <summary>Hash mismatches tolerated before giving up.</summary>
    private const int MaxHashRestarts = 3;

    private DiagnosticsUploadClient _client;
    private DiagnosticsCoordinator _coordinator;
    private TimeProvider _time;
    private Random _random;
    private Func<TimeSpan, CancellationToken, Task> _delay;
    private Action<string>? _log;

    public DiagnosticsUploader(
        DiagnosticsUploadClient client,
        DiagnosticsCoordinator coordinator,
        TimeProvider time,
        Random random,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<string>? log = null)
    {
        _client = client;
        _coordinator = coordinator;
        _time = time;
        _random = random;
        _delay = delay;
        _log = log;
    }

    /// <summary>
    /// Push the bundle until the store confirms it, expiry passes, the job is cleared, or stopped.
    /// Returns <c>null</c> only when the job was cancelled/cleared locally.
    /// </summary>
    public async Task<UploadResult?> UploadAsync(string id, byte[] bundle, CancellationToken ct)
    {
        // failures feeds the retry delay and drops back to 0 after each part the server commits.
        int failures = 0;
        int hashRestarts = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            DiagnosticsJob? job = _coordinator.ActiveJob;
            // Also true when there is no active job at all, because job?.Request.Id is then null.
            if (job?.Request.Id != id)
            {
                return null;
            }

            DiagnosticsRequest request = job.Request;
            if (_time.GetUtcNow() >= request.ExpiresUtc + DiagnosticsContract.ExpiryLeeway)
            {
                return new UploadResult(false, "expired");
            }

            UploadReply reply;
            string? token = job.UploadToken;
            // The token is renewed while it still has under 30 seconds left, so no part starts
            // with a token about to lapse.
            if (token is null || job.UploadTokenExpiresUtc <= _time.GetUtcNow().AddSeconds(30))
            {
                reply = await _client.OpenSessionAsync(request, ct);
                if (!reply.Ok)
                {
                    if (Terminal(reply, openingSession: true) is UploadResult gone)
                    {
                        return gone;
                    }

                    await WaitAsync(++failures, reply, ct);
                    continue;
                }

                token = reply.Text("uploadToken");
                if (token is null)
                {
                    await WaitAsync(++failures, reply, ct);
                    continue;
                }

                // A missing maxBytes defaults to the bundle length, so the size check passes.
                long maximum = reply.Number("maxBytes") ?? bundle.Length;
                if (bundle.Length > maximum)
                {
                    return new UploadResult(false, "too_large");
                }

                // For example, a server chunk size of 10 MiB becomes 4 MiB, and 0 becomes 1.
                int chunk = (int)Math.Clamp(
                    reply.Number("chunkSize") ?? MaxPartBytes,
                    1,
                    MaxPartBytes);
                DateTimeOffset expires = DateTimeOffset.TryParse(
                    reply.Text("expiresAt"),
                    CultureInfo.InvariantCulture,
                    out DateTimeOffset parsed) ? parsed : _time.GetUtcNow().AddMinutes(5);
                // A missing or unparsable expiresAt, or one less than a minute away, is replaced
                // by now plus five minutes.
                if (expires <= _time.GetUtcNow() + TimeSpan.FromMinutes(1))
                {
                    expires = _time.GetUtcNow() + TimeSpan.FromMinutes(5);
                }

                // Update returning false means the job is no longer the active one, which ends the
                // upload as a local cancellation.
                if (!_coordinator.Update(id, job =>
                {
                    job.UploadToken = token;
                    job.UploadTokenExpiresUtc = expires;
                    job.ChunkSize = chunk;
                }))
                {
                    return null;
                }

                // Re-reading picks up the ChunkSize just stored, which the part loop uses.
                job = _coordinator.ActiveJob;
            }

            // Status runs on every pass, so a resumed upload continues from the server's committed
            // offset rather than from zero.
            reply = await _client.StatusAsync(request, token, ct);
            if (reply.Ok)
            {
                if (reply.Text("state") == "UPLOADED")
                {
                    return new UploadResult(true);
                }

                long offset = reply.Number("offset") ?? 0;
                int partSize = job!.ChunkSize > 0
                    ? job.ChunkSize
                    : MaxPartBytes;
                while (offset >= 0 && offset < bundle.Length)
                {
                    if (!_coordinator.IsActive(id))
                    {
                        return null;
                    }

                    // For example, a 10 MiB bundle in 4 MiB parts is sent at offsets 0, 4 and 8
                    // MiB, and the last part is 2 MiB.
                    int count = (int)Math.Min(partSize, bundle.Length - offset);
                    reply = await _client.PutPartAsync(request, token, offset, bundle, count, ct);
                    long? committed = reply.Number("offset");
                    // The server must report a committed offset past the current one. A missing
                    // offset makes the comparison false and also stops the loop.
                    if (!reply.Ok || !(committed > offset))
                    {
                        break;
                    }

                    offset = committed.Value;
                    failures = 0;
                }

                if (offset == bundle.Length)
                {
                    reply = await _client.CompleteAsync(
                        request,
                        token,
                        bundle.Length,
                        job.BundleSha256,
                        job.SummaryJson,
                        ct);
                    if (reply.Ok)
                    {
                        return new UploadResult(true);
                    }

                    // The first three mismatches fall through to a wait and a new pass. The fourth
                    // returns hash_mismatch.
                    if (reply.Code == "HASH_MISMATCH" && ++hashRestarts > MaxHashRestarts)
                    {
                        return new UploadResult(false, "hash_mismatch");
                    }
                }
                else if (offset > bundle.Length || offset < 0)
                {
                    return new UploadResult(false, "offset_mismatch");
                }
            }

            // This checks whichever reply came last, from the session, status, part or complete
            // call.
            if (Terminal(reply, openingSession: false) is UploadResult terminal)
            {
                return terminal;
            }

            if (reply.Status == 401)
            {
                // Clearing the token makes the next pass open a fresh session. A 401 while opening
                // is terminal instead.
                _ = _coordinator.Update(id, job => job.UploadToken = null);
            }

            await WaitAsync(++failures, reply, ct);
        }
    }

    /// <summary>
    /// Maps replies that no retry can change to a final result. For example, 429 with ORG_QUOTA
    /// yields org_quota. null means the caller should wait and retry.
    /// </summary>
    private static UploadResult? Terminal(UploadReply reply, bool openingSession) =>
        (reply.Status, reply.Code) switch
        {
            (410, "ALREADY_UPLOADED") => new UploadResult(true),
            (410, "EXPIRED") => new UploadResult(false, "expired"),
            (410, _) => new UploadResult(false, "closed"),
            (403, "DISABLED") => new UploadResult(false, "disabled"),
            (429, "TOO_MANY_SESSIONS" or "TOO_MANY_ATTEMPTS" or "ORG_QUOTA" or "SERVER_QUOTA") =>
                new UploadResult(false, reply.Code!.ToLowerInvariant()),
            (422, "INVALID_SUMMARY") => new UploadResult(false, "invalid_summary"),
            (400, "INVALID_REQUEST") => new UploadResult(false, "invalid_request"),
            (411 or 415, _) => new UploadResult(false, "invalid_request"),
            (401, _) when openingSession => new UploadResult(false, "unauthorized"),
            (413, _) => new UploadResult(false, "too_large"),
            _ => null,
        };

    private Task WaitAsync(int failures, UploadReply reply, CancellationToken ct)
    {
        // The delay comes from the failure count, the server's Retry-After and the shared Random,
        // and the wait itself runs through the injected delay function.
        TimeSpan delay = PrivafenIdPollingSchedule.NextRetry(failures, reply.RetryAfter, _random);
        _log?.Invoke($"Diagnostics upload will retry in {delay.TotalSeconds:F0} s (status {reply.Status} {reply.Code})");
        return _delay(delay, ct);
    }
}
