namespace TorviRo.Common.Browsers;

/// <summary>
/// Loads and saves the daily extension-update notice dedupe state.
/// </summary>
public interface IExtensionUpdateNoticeStateStore
{
    /// <summary>Loads the current dedupe state. Never returns null.</summary>
    ExtensionUpdateNoticeState Load();

    /// <summary>Persists the dedupe state.</summary>
    void Save(ExtensionUpdateNoticeState state);
}
