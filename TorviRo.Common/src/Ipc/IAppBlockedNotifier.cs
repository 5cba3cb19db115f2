using System;

namespace TorviRo.Common.Ipc;

/// <summary>
/// Event-side contract for <see cref="AppBlockedNotification"/> (per-app blocked-visit notification).
/// </summary>
public interface IAppBlockedNotifier
{
    /// <summary>
    /// Raised after an effective app block. The payload is the resolved subject, never raw
    /// user-supplied text - enough to render "X tried to open N" in the blocked window and to
    /// upload the flag over IPC.
    /// </summary>
    event EventHandler<AppBlockedNotification>? AppBlocked;
}
