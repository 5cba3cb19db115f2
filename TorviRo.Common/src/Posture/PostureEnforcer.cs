namespace TorviRo.Common.Posture;

/// <summary>
/// Acts on explicit platform requirements: a required setting found off is switched back on.
/// Leaving a setting unrequired leaves it to the device.
/// </summary>
public sealed class PostureEnforcer
{
    private readonly IPostureFixer _fixer;

    public PostureEnforcer(IPostureFixer fixer)
    {
        _fixer = fixer;
    }

    /// <summary>Runs every attempt this cycle warrants. A fix is attempted while it is
    /// required and the setting is off, every cycle; any failure, thrown or reported, is
    /// captured into the action. Caller re-collects when <see cref="EnforcementAction.Attempted"/>
    /// is true, so a refused fix still surfaces.</summary>
    public IReadOnlyList<EnforcementAction> Enforce(DevicePosture current, PostureRequirements req)
    {
        var actions = new List<EnforcementAction>();

        // Only an explicit Off triggers a fix; Unknown or On leaves the setting alone, so a failed
        // probe never starts a change.
        if (req.Firewall && current.Firewall == PostureState.Off)
            actions.Add(Run("firewall", _fixer.FixFirewall));

        if (req.AntivirusRealtime && current.AntivirusEnabled == PostureState.Off)
            actions.Add(Run("antivirusRealtime", _fixer.FixAntivirusRealtime));

        return actions;
    }

    private static EnforcementAction Run(string name, FixFn fn)
    {
        try
        {
            // A fix reporting false gives its own error text, while a thrown fix gives only the
            // exception type; either way Attempted is true.
            var ok = fn(out var error);
            return new EnforcementAction(name, Attempted: true, Succeeded: ok, ok ? null : error);
        }
        catch (Exception ex)
        {
            // Type only — never the message (same disclosure rule as PostureCollector).
            return new EnforcementAction(name, Attempted: true, Succeeded: false, ex.GetType().Name);
        }
    }

    private delegate bool FixFn(out string? error);
}
