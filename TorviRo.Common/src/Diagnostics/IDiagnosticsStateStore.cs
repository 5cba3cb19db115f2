namespace TorviRo.Common.Diagnostics;

/// <summary>Loads and saves the persisted diagnostics state.</summary>
public interface IDiagnosticsStateStore
{
    /// <summary>
    /// Returns the persisted state for the caller to update and pass to Save.
    /// </summary>
    DiagnosticsState Load();
    void Save(DiagnosticsState state);
}
