namespace TorviRo.UI;

/// <summary>The settings window's time-limits list.</summary>
public sealed partial class TimeLimitsTab
{
    /// <summary>A choice in AddLimitDialog's combos: a domain, an exe name or a category id.</summary>
    public sealed record LimitTargetOption(string Id, string? Category = null)
    {
        public override string ToString() => Id;
    }
}
