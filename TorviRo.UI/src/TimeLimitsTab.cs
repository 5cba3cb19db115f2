using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.TimeLimits;

namespace TorviRo.UI;

/// <summary>The settings window's time-limits list: AddLimitDialog's choices and the stored rules.</summary>
public sealed partial class TimeLimitsTab
{
    /// <summary>A choice in AddLimitDialog's combos: a domain, an exe name or a category id.</summary>
    public sealed record LimitTargetOption(string Id, string? Category = null)
    {
        public override string ToString() => Id;
    }

    /// <summary>
    /// The domains of the website rules, the exe names of the inventory and the app rules, the
    /// categories of the rules, and each kind's targets already limited, so an edited limit finds its own.
    /// </summary>
    public static (IReadOnlyList<LimitTargetOption> Websites, IReadOnlyList<LimitTargetOption> Apps, IReadOnlyList<LimitTargetOption> Categories) Choices(
        GuardConfig config, IEnumerable<AppInventoryEntryResponse> inventory)
    {
        var appLimits = config.TimeLimits.Where(limit => !limit.IsCategory && WebsiteLimitTarget.TryDecode(limit.Target) is null);
        return (
            Options(config.WebsiteRules.Select(rule => rule.Domain).Concat(config.TimeLimits.Select(limit => WebsiteLimitTarget.TryDecode(limit.Target)))),
            Options(inventory.Select(app => app.ExeName).Concat(config.AppRules.Select(rule => rule.Match)).Concat(appLimits.Select(limit => limit.Target))),
            Options(config.CategoryRules.Select(rule => rule.Category).Concat(config.AppRules.Select(rule => rule.Category))
                .Concat(config.TimeLimits.Where(limit => limit.IsCategory).Select(limit => limit.Target))));
    }

    /// <summary>The limits with <paramref name="rule"/> in place of the one for its target (ignoring case), or added last.</summary>
    public static IReadOnlyList<TimeLimitRule> Save(IReadOnlyList<TimeLimitRule> limits, TimeLimitRule rule)
    {
        bool Same(TimeLimitRule limit) => limit.IsCategory == rule.IsCategory && string.Equals(limit.Target, rule.Target, StringComparison.OrdinalIgnoreCase);
        return limits.Any(Same) ? limits.Select(limit => Same(limit) ? rule : limit).ToList() : [.. limits, rule];
    }

    /// <summary>Sorted; the dialog drops blanks and repeats.</summary>
    private static List<LimitTargetOption> Options(IEnumerable<string?> ids)
        => ids.OfType<string>().Order(StringComparer.OrdinalIgnoreCase).Select(id => new LimitTargetOption(id)).ToList();
}
