using System.Text.Json;
using System.Text.Json.Serialization;
using TorviRo.Common.Security;
using TorviRo.Common.TimeLimits;

namespace TorviRo.Common.Configuration;

/// <summary>
/// The service's configuration: one property per section, each applied whole by
/// <c>ApplyConfigSections</c> under its camel-case name ("appRules", "timeLimits", ...).
/// </summary>
public sealed record GuardConfig
{
    public int Version { get; init; } = 1;

    public long Revision { get; init; }

    /// <summary>The parent PIN as <see cref="PinHasher"/> stores it; null before setup.</summary>
    public PinHash? Pin { get; init; }

    /// <summary>Null until a mode has been chosen.</summary>
    public ProtectionMode? Mode { get; init; }

    public IReadOnlyList<AppRule> AppRules { get; init; } = [];

    public IReadOnlyList<CategoryRule> CategoryRules { get; init; } = [];

    public IReadOnlyList<WebsiteRule> WebsiteRules { get; init; } = [];

    public IReadOnlyList<TimeLimitRule> TimeLimits { get; init; } = [];

    public MindfulPauseSettings MindfulPause { get; init; } = new();

    public bool SafeInternetEnabled { get; init; } = true;

    public bool BlockIncompatibleBrowsers { get; init; } = true;

    public bool UninstallProtectionEnabled { get; init; } = true;

    /// <summary>The Windows accounts the setup wizard marked as a child's.</summary>
    public IReadOnlyList<string> ChildUsernames { get; init; } = [];
}

public sealed record AppRule
{
    /// <summary>The exe name the rule matches.</summary>
    public required string Match { get; init; }

    public string? Category { get; init; }

    public required RuleAction Action { get; init; }

    /// <summary>When set, the rule lapses at that time.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}

public sealed record CategoryRule
{
    public required string Category { get; init; }

    public required RuleAction Action { get; init; }
}

public sealed record WebsiteRule
{
    public required string Domain { get; init; }

    public bool IncludeSubdomains { get; init; }

    public required RuleAction Action { get; init; }
}

/// <summary>The mindful-pause list: programs and sites that wait a moment before opening.</summary>
public sealed record MindfulPauseSettings
{
    public IReadOnlyList<PauseEntry> Entries { get; init; } = [];

    public int DurationSeconds { get; init; } = 10;

    /// <summary>Set when an organisation fixes the duration; the parent cannot change it then.</summary>
    public int? ManagedDurationSeconds { get; init; }
}

public enum PauseTargetKind
{
    App,
    Website,
}

public sealed record PauseEntry
{
    public required PauseTargetKind Kind { get; init; }

    /// <summary>The exe name of an app, the domain of a website.</summary>
    public required string Target { get; init; }

    public string? DisplayName { get; init; }

    public int? DailyOpenLimit { get; init; }

    /// <summary>Set by an organisation; the parent cannot edit or remove it.</summary>
    public bool Managed { get; init; }

    /// <summary>"kind:target", e.g. "app:telegram.exe".</summary>
    [JsonIgnore]
    public string Key => $"{Kind.ToString().ToLowerInvariant()}:{Target}";
}

/// <summary>The one set of JSON options for config sections and the IPC wire.</summary>
public static class SectionPatcher
{
    public static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
