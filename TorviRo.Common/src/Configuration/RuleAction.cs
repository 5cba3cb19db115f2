namespace TorviRo.Common.Configuration;

/// <summary>The action an app rule applies to its target (MasterDesign.md §9.2).</summary>
public enum RuleAction
{
    /// <summary>Explicit allow exception.</summary>
    Allow,

    /// <summary>Always block.</summary>
    Block,

    /// <summary>Limit via the time/ratio rules.</summary>
    Limit
}
