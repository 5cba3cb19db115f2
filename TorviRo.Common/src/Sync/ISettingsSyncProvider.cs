/*
 * Contract for a settings sync account: availability, state and a change event, plus sign-in,
 * sign-out and sync-now calls that each require a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorviRo.Common.Sync;

public interface ISettingsSyncProvider
{
    bool IsAvailable { get; }

    SyncAccountState State { get; }

    event EventHandler? StateChanged;

    Task SignInAsync(CancellationToken cancellationToken);

    Task SignOutAsync(CancellationToken cancellationToken);

    Task SyncNowAsync(CancellationToken cancellationToken);
}
