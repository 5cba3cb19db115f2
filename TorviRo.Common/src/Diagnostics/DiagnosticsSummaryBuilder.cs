using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorviRo.Common.Diagnostics;

/// <summary>
/// Turns collected <see cref="DiagnosticsFacts"/> into the wire object, and
/// enforces the allow-list this feature exists to guarantee.
///
/// Each piece is gated on matching a known value or pattern, not merely on
/// being present, so an unverified value is dropped rather than uploaded.
/// </summary>
public static class DiagnosticsSummaryBuilder
{
    // Ten years in seconds; a clock skew beyond this is reported at the bound.
    private const long SkewLimit = 60L * 60 * 24 * 365 * 10;

    // A version is one to four numeric components; anything else is not a
    // version, so it has no business being echoed back as one.
    private static readonly Regex Version = new(@"^[0-9]{1,6}(\.[0-9]{1,6}){0,3}\z", RegexOptions.CultureInvariant);

    // An upper-case code of at most 48 characters, so a long string cannot
    // smuggle prose through.
    private static readonly Regex Code = new(@"^[A-Z][A-Z0-9_]{0,47}\z", RegexOptions.CultureInvariant);

    // The sections that may be reported, in this order.
    public static readonly string[] SectionNames =
    [
        "identity", "versions", "time", "resources", "network", "enrolment",
        "checkInHistory", "policy", "protection", "featureHealth", "extensions",
        "permissions", "commandHistory", "recentErrors", "crashes", "platformSpecifics",
    ];

    // Whole seconds in UTC. A local-form "+05:30" instant would read as half an
    // hour of skew in the viewer.
    private static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
        System.Globalization.CultureInfo.InvariantCulture);

    private static string? OneOf(string? value, params string[] allowed)
        => value is not null && allowed.Contains(value) ? value : null;

    private static string? Matching(string? value, Regex pattern)
        => value is not null && pattern.IsMatch(value) ? value : null;

    /// <summary>
    /// Zero passes as well, since zero uptime or free bytes is a real value.
    /// </summary>
    private static long? Positive(long? value) => value is >= 0 ? value : null;

    public static JsonObject Build(DiagnosticsFacts f, DateTimeOffset collectedAt,
        IReadOnlyDictionary<string, string> sections)
    {
        var root = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["platform"] = "windows",
            ["collectedAt"] = Time(collectedAt),
            ["service"] = new JsonObject { ["state"] = OneOf(f.ServiceState, "running", "stopped", "crash_looping") ?? "unknown" },
            ["enrolment"] = new JsonObject { ["state"] = OneOf(f.EnrolmentState, "ok", "revoked", "expired") ?? "unknown" },
            ["tamper"] = new JsonObject { ["state"] = OneOf(f.TamperState, "ok", "tampered", "guard_off") ?? "unknown" },
        };
        if (Matching(f.AppVersion, Version) is { } av) root["app"] = new JsonObject { ["version"] = av, ["supported"] = f.AppSupported };
        if (Matching(f.OsVersion, Version) is { } ov) root["os"] = new JsonObject { ["version"] = ov, ["supported"] = f.OsSupported };
        if (Positive(f.UptimeSeconds) is { } up) root["uptimeSeconds"] = up;
        // Clamped to ten years either way, so a skew of 400,000,000 seconds is sent as
        // 315,360,000.
        if (f.ClockSkewSeconds is { } skew) root["clockSkewSeconds"] = Math.Clamp(skew, -SkewLimit, SkewLimit);
        // Sent when either figure is known. A negative value of either becomes null while the
        // object stays.
        if (f.DiskFreeBytes is not null || f.DiskTotalBytes is not null)
            root["disk"] = new JsonObject { ["freeBytes"] = Positive(f.DiskFreeBytes), ["totalBytes"] = Positive(f.DiskTotalBytes) };
        // A negative or unknown count leaves the whole crashes object out.
        if (f.CrashesLast7d is >= 0) root["crashes"] = new JsonObject { ["last7d"] = f.CrashesLast7d };

        if (f.CheckInKnown)
            root["checkIn"] = new JsonObject
            {
                ["lastOkAt"] = f.CheckInLastOkUtc is { } ok ? Time(ok) : null,
                ["lastErrorCode"] = Matching(f.CheckInLastErrorCode, Code),
                ["missedIntervals"] = f.CheckInMissed is >= 0 ? f.CheckInMissed : null,
            };

        // The policy object appears when either revision is known or any failure was reported,
        // even if every failure code is later filtered out.
        if (f.PolicyAppliedRev is not null || f.PolicyExpectedRev is not null || f.EnforceFailures.Count > 0)
        {
            root["policy"] = new JsonObject
            {
                ["appliedRev"] = f.PolicyAppliedRev is >= 0 ? f.PolicyAppliedRev : null,
                ["expectedRev"] = f.PolicyExpectedRev is >= 0 ? f.PolicyExpectedRev : null,
                ["enforceFailures"] = new JsonArray([.. f.EnforceFailures
                    // Bounded regardless of what the feeder passed.
                    .Where(c => Code.IsMatch(c)).Distinct().Take(50).Select(c => (JsonNode)JsonValue.Create(c)!)]),
            };
        }

        // Firewall and antivirus read "unknown" when out of range, but the object is only sent if
        // at least one of the three facts was supplied.
        if (f.ProtectionEnabled is not null || f.Firewall is not null || f.Antivirus is not null)
            root["protection"] = new JsonObject
            {
                ["enabled"] = f.ProtectionEnabled,
                ["firewall"] = OneOf(f.Firewall, "on", "off") ?? "unknown",
                ["antivirus"] = OneOf(f.Antivirus, "on", "off") ?? "unknown",
            };

        if (OneOf(f.FilterState, "active", "inactive", "unsupported") is { } fs)
            root["filter"] = new JsonObject { ["state"] = fs };

        // An entry is kept only when both its browser and its state are allowed values, and at
        // most 16 entries are sent.
        var extensions = f.Extensions
            .Where(e => OneOf(e.Browser, "chrome", "edge", "firefox", "brave", "safari", "privafen", "other") is not null
                        && OneOf(e.State, "ok", "missing", "disabled") is not null)
            .Take(16).Select(e => (JsonNode)new JsonObject { ["browser"] = e.Browser, ["state"] = e.State })
            .ToArray();
        if (extensions.Length > 0) root["extensions"] = new JsonArray(extensions);

        // Only the name is checked. Granted passes through as given, and at most 50 entries are
        // sent.
        var perms = f.Permissions.Where(p => Code.IsMatch(p.Name)).Take(50)
            .Select(p => (JsonNode)new JsonObject { ["name"] = p.Name, ["granted"] = p.Granted }).ToArray();
        if (perms.Length > 0) root["permissions"] = new JsonArray(perms);

        // At most 12 recognised endpoints are sent. The ok flag passes as given, and a negative
        // latency or an unmatched error code becomes null.
        var network = f.Network.Where(n => OneOf(n.Endpoint, "kahfid", "fleet", "dns") is not null).Take(12)
            .Select(n => (JsonNode)new JsonObject
            {
                ["endpoint"] = n.Endpoint,
                ["ok"] = n.Ok,
                ["latencyMs"] = n.LatencyMs is >= 0 ? n.LatencyMs : null,
                ["errorCode"] = Matching(n.ErrorCode, Code),
            }).ToArray();
        if (network.Length > 0) root["network"] = new JsonArray(network);

        if (f.PostureLastOkUtc is { } posture)
            root["posture"] = new JsonObject { ["lastOkAt"] = Time(posture) };

        var sectionsNode = new JsonObject();
        // The walk follows SectionNames rather than the dictionary, so keys outside that list
        // never reach the wire and output order stays fixed.
        foreach (var name in SectionNames)
        {
            if (!sections.TryGetValue(name, out string? state) || OneOf(state, "ok", "error", "unsupported") is null)
                continue;
            sectionsNode[name] = state;
        }
        // Always present, even if empty, unlike the other optional parts.
        root["sections"] = sectionsNode;

        return root;
    }
}
