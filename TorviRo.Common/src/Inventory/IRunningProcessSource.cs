namespace TorviRo.Common.Inventory;

using System.Collections.Generic;

/// <summary>
/// Enumerates currently running processes (MasterDesign.md §9.4). The real implementation wraps
/// <c>System.Diagnostics.Process.GetProcesses</c>; tests inject a deterministic fake.
/// </summary>
public interface IRunningProcessSource
{
    /// <summary>Point-in-time snapshot of running processes. Processes that exit, deny access, or
    /// have no main-module path are skipped, never thrown - an enumeration race (a process ending
    /// mid-scan) must not fail the whole scan.</summary>
    IReadOnlyList<RunningProcessEntry> Read();
}
