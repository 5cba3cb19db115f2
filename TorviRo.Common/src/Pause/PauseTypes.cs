using System.Text.Json.Serialization;

namespace TorviRo.Common.Pause;

/// <summary>Loads and saves the persisted pause state.</summary>
public interface IPauseOpenStore
{
    PauseOpenState Load();
    void Save(PauseOpenState state);
}

/// <summary>The verdict for a running program against the pause list.</summary>
public enum PauseVerdictKind
{
    /// <summary>
    /// Absent from the pause list entirely.
    /// </summary>
    NotListed,
    Allowed,
    Pause,
    /// <summary>
    /// The program is out of time.
    /// </summary>
    LimitReached,
    AwaitingAnswer,
    Closing
}
