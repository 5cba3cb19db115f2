namespace TorviRo.Common.Configuration;

using System.Collections.Generic;

/// <summary>
/// A subsystem that reacts to committed config changes (MasterDesign.md §5: enforcement engine,
/// cloud sync, PIN verifier, log store each "subscribe, do not poll").
/// <para>
/// The subscriber decides whether <c>changedSections</c> concerns it: it declares the sections it
/// cares about as named constants and ignores the rest. This framework imposes no particular
/// section vocabulary on subscribers.
/// </para>
/// </summary>
public interface IConfigSubscriber
{
    /// <summary>Stable identity for this subscriber (e.g. "enforcement-engine").</summary>
    string Name { get; }

    /// <summary>Invoked after an update has committed: atomic snapshot swap → audit log → pub/sub
    /// broadcast to all registered subscribers. <paramref name="snapshot"/> is the complete, new
    /// active config; <paramref name="changedSections"/> are the section names this update actually
    /// modified.</summary>
    void ApplyConfig(GuardConfig snapshot, IReadOnlyList<string> changedSections);
}
