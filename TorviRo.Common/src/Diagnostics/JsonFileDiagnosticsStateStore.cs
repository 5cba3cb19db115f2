namespace TorviRo.Common.Diagnostics;

/// <summary>
/// <see cref="IDiagnosticsStateStore"/> over an <see cref="AtomicJsonFile{T}"/>
/// stored at the given path.
/// </summary>
public sealed class JsonFileDiagnosticsStateStore : IDiagnosticsStateStore
{
    // Every read normalises the two collections to non-null, whatever the
    // stored file said, so no call site has to re-check the invariants this
    // state documents.
    private readonly AtomicJsonFile<DiagnosticsState> _file;

    public JsonFileDiagnosticsStateStore(string path, Action<string>? log = null)
        => _file = new AtomicJsonFile<DiagnosticsState>(path, log);

    public DiagnosticsState Load()
    {
        // The file can hold a null Finished list or an Active job without a request. Both are
        // repaired here before any caller sees the state.
        DiagnosticsState state = _file.Load();
        // A job is only worth keeping with something to run. One without a
        // request is dropped rather than half-applied.
        if (state.Active is { Request: null })
            state.Active = null;
        // An absent or null list in the file becomes empty here, so Finished is never null for
        // callers.
        state.Finished ??= [];
        return state;
    }

    public void Save(DiagnosticsState state) => _file.Save(state);
}
