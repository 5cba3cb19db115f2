namespace TorviRo.Common.Dashboard;

using System;

/// <summary>Supplies the pipeline-live dashboard snapshot (IPC <c>GetDashboard</c>).</summary>
public interface IDashboardProvider
{
    /// <summary>Returns the live dashboard snapshot for <paramref name="localDate"/>.</summary>
    TorviRo.Common.Ipc.GetDashboardResponse GetDashboard(DateOnly localDate);
}
