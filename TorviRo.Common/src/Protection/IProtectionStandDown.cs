using System;

namespace TorviRo.Common.Protection;

/// <summary>
/// Broadcast interface for the standing-down flag. Observers subscribe to
/// <see cref="StandDownChanged"/>; <see cref="IsStandingDown"/> remains a read on demand.
/// </summary>
public interface IProtectionStandDown
{
    bool IsStandingDown { get; }
    /// <summary>
    /// EventHandler carries no flag, so read IsStandingDown inside the handler.
    /// </summary>
    event EventHandler? StandDownChanged;
}
