/*
 * Checks a pushed command envelope of three dot-separated base64url segments and returns a
 * VerifiedCommand, or null with a short reason. The checks run in a fixed order: header, ES256
 * signature against any trusted key, required claims, kind whitelist, target device, expiry and
 * issue time. After that, diagnostics requests go through body validation, and other kinds go
 * through replay tracking. Replay state is a per-instance dictionary from jti to expiry, so
 * replays are only caught if the same verifier instance is reused.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviRo.Common.Commands;

/// <summary>
/// Verifies the compact signed envelope of a pushed command: header, signature,
/// claims, target device, freshness and replay.
/// </summary>
public sealed class CommandVerifier(
    IReadOnlyList<ECDsa> trustedKeys,
    Func<string> deviceId,
    TimeProvider time)
{
    /// <summary>
    /// Command kinds accepted inside the signed claims.
    /// </summary>
    public static readonly string[] Kinds = ["lock", "wipe", "collect_diagnostics"];
    /// <summary>
    /// How far ahead of the local clock a non-diagnostics iat may be; diagnostics requests use the
    /// contract leeway instead.
    /// </summary>
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The returned key is IDisposable and belongs to the caller.
    /// </summary>
    public static ECDsa KeyFromPem(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem.AsSpan());
        return key;
    }

    public VerifiedCommand? Verify(string blob, out string reason)
    {
        // This is the reason left for a wrong segment count and for every caught parsing or crypto
        // exception.
        reason = "malformed";
        try
        {
            var parts = blob.Split('.');
            if (parts.Length != 3) return null;

            var header = JsonNode.Parse(B64(parts[0]));
            if (header?["alg"]?.GetValue<string>() != "ES256" ||
                header?["typ"]?.GetValue<string>() != "kcmd")
            { reason = "bad header"; return null; }

            // The signature covers the encoded segments exactly as received, so the check uses the
            // raw text and not re-serialized JSON.
            var signed = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            var sig = B64Bytes(parts[2]);
            // P-1363, never DER.
            var signedByAny = trustedKeys.Any(
                k => k.VerifyData(signed, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
            // Claims are parsed only after the signature passes, so unsigned content never reaches
            // the claim checks.
            if (!signedByAny) { reason = "bad signature"; return null; }

            var claims = JsonNode.Parse(B64(parts[1]));
            var jti = claims?["jti"]?.GetValue<string>();
            var kind = claims?["kind"]?.GetValue<string>();
            var dev = claims?["dev"]?.GetValue<string>();
            var iat = claims?["iat"]?.GetValue<long>();
            var exp = claims?["exp"]?.GetValue<long>();
            // v is 1 for every kind; per-kind version lives in the body.
            if (claims?["v"]?.GetValue<int>() is not 1
                || string.IsNullOrEmpty(jti) || kind is null || dev is null
                || iat is null || exp is null)
            { reason = "bad claims"; return null; }

            // Whitelist the *kind* inside the signature: an unknown kind never executes.
            if (!Kinds.Contains(kind))
            { reason = "unknown kind"; return null; }

            var expectedDevice = deviceId();
            // An empty device id from the provider rejects every command instead of matching an
            // empty dev claim.
            if (string.IsNullOrEmpty(expectedDevice) || dev != expectedDevice)
            { reason = "wrong device"; return null; }

            var now = time.GetUtcNow();
            var isDiag = kind == "collect_diagnostics";
            var leeway = isDiag ? TorviRo.Common.Diagnostics.DiagnosticsContract.ExpiryLeeway : TimeSpan.Zero;
            var expires = DateTimeOffset.FromUnixTimeSeconds(exp.Value);
            // The comparison is inclusive. Example: with exp 1000 and now exactly 1000, a lock
            // command is already expired, because its leeway is zero.
            if (expires + leeway <= now) { reason = "expired"; return null; }
            // Example: for a non-diagnostics command, an iat of now plus 90 seconds passes, but
            // now plus 3 minutes is rejected.
            if (DateTimeOffset.FromUnixTimeSeconds(iat.Value) > now + (isDiag ? leeway : Skew))
            { reason = "issued in the future"; return null; }

            if (isDiag)
            {
                // Diagnostics requests return here, before the replay set is read or written.
                var request = ReadDiagnostics(claims!, jti, dev, expires, out reason);
                return request is null ? null : new VerifiedCommand(jti, kind, request);
            }

            if (_seen.TryGetValue(jti, out _)) { reason = "replayed"; return null; }
            // Entries are purged with the same rule as the expiry check (expiry <= now), so a
            // purged jti could only return on a command that already fails as expired.
            foreach (var k in _seen.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                _seen.Remove(k);
            _seen[jti] = expires;
            reason = "ok";
            return new VerifiedCommand(jti, kind, null);
        }
        // Any malformed blob is just "rejected" — never an unhandled crash.
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
            or InvalidOperationException or CryptographicException or ArgumentException)
        { return null; }
    }

    private readonly Dictionary<string, DateTimeOffset> _seen = [];

    private static Diagnostics.DiagnosticsRequest? ReadDiagnostics(
        JsonNode c, string jti, string dev, DateTimeOffset expires, out string reason)
    {
        // Unknown body fields are tolerated; a CLOSED schema needs the version gate.
        if (c["schemaVersion"]?.GetValue<int>() != Diagnostics.DiagnosticsContract.SchemaVersion)
        { reason = "unsupported schema"; return null; }
        var scope = c["scope"]?.GetValue<string>();
        var ticket = c["ticket"]?.GetValue<string>();
        var maxBytes = c["maxBytes"]?.GetValue<long>();
        var uploadUrl = c["uploadUrl"]?.GetValue<string>();
        // All of these must hold: scope is one of the two values, the ticket is 16–128 characters
        // and the jti 1–64 characters from the URL-safe set, maxBytes is positive, and the upload
        // URL is allowed for this jti.
        var valid = scope is "basic" or "full_logs"
            && ticket is not null
            && System.Text.RegularExpressions.Regex.IsMatch(ticket, "\\A[A-Za-z0-9_-]{16,128}\\z")
            && System.Text.RegularExpressions.Regex.IsMatch(jti, "\\A[A-Za-z0-9_-]{1,64}\\z")
            && maxBytes is > 0
            && uploadUrl is not null && Diagnostics.DiagnosticsUploadClient.IsAllowedUrl(uploadUrl, jti);
        if (!valid) { reason = "bad claims"; return null; }
        reason = "ok";
        return new TorviRo.Common.Diagnostics.DiagnosticsRequest(
            jti, scope!, Diagnostics.DiagnosticsContract.SchemaVersion,
            ticket!, maxBytes!.Value, uploadUrl!, dev, expires);
    }

    private static byte[] B64Bytes(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding. A length of 6 gets two '=' and a length of 8 gets none. A
        // length of 9 gets three, which Convert rejects with a FormatException.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    private static string B64(string s) => Encoding.UTF8.GetString(B64Bytes(s));
}
