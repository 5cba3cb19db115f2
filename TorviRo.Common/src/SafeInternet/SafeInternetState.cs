namespace TorviRo.Common.SafeInternet;

/// <summary>
/// The numbers do not follow the lifecycle: Probing is 2 and comes after Active, so never order
/// states by value.
/// </summary>
public enum SafeInternetState
{
    /// <summary>0 — No DNS change; system default adapter DNS.</summary>
    Off = 0,

    /// <summary>1 — Confirmed port OFF→ON on all eligible adapters.</summary>
    Active = 1,

    /// <summary>2 — Planned port + probe in progress; old DNS still set.</summary>
    Probing = 2,

    /// <summary>3 — Internet probe failed or PrivafenDNS unreachable/disallowed; system default restored.</summary>
    Fallback = 3,
}
