namespace TorviRo.Common.Configuration;

/// <summary>How the enforcement engine applies policy on this machine.</summary>
public enum ProtectionMode
{
    /// <summary>Default open - only configured rules act (MasterDesign.md §9.2).</summary>
    BlockSelected,

    /// <summary>Default closed - everything is blocked unless explicitly allowed.</summary>
    AllowListOnly,

    /// <summary>No apps or sites are blocked by mode; rules and limits still apply.</summary>
    Off
}
