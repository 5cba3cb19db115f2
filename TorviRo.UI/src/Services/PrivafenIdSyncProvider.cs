using System;
using System.Threading;
using System.Threading.Tasks;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Sync;

namespace TorviRo.UI.Services;

/// <summary>
/// PC-UI provider for the PrivafenId connection state. Reads the auth state and sync status from the
/// service through <see cref="GuardServiceClient"/>, runs pairing, sign-out and sync-now on request,
/// and derives the displayed status through <see cref="PrivafenIdSyncStateMapper"/>.
/// </summary>
public sealed class PrivafenIdSyncProvider : ISettingsSyncProvider
{
    private readonly GuardServiceClient _client;
    private readonly Func<CancellationToken, Task<string?>> _ensureSessionTokenAsync;
    private readonly Func<string, CancellationToken, Task<(bool Success, string? DisplayName, PrivafenIdDeviceMode? Mode)>> _requestPairingAsync;

    private string? _lastDeviceName;
    private SyncAccountState _state = SyncAccountState.NotSignedIn();
    /// <summary>
    /// Starts true so a sign-in attempt is not blocked before the first refresh has read the
    /// service's answer.
    /// </summary>
    private bool _isAvailable = true;

    /// <param name="ensureSessionTokenAsync">Returns a parent-session token, or null if none was obtained.</param>
    /// <param name="requestPairingAsync">Runs pairing with the given token and returns its result.</param>
    public PrivafenIdSyncProvider(
        GuardServiceClient client,
        Func<CancellationToken, Task<string?>> ensureSessionTokenAsync,
        Func<string, CancellationToken, Task<(bool Success, string? DisplayName, PrivafenIdDeviceMode? Mode)>> requestPairingAsync)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ensureSessionTokenAsync = ensureSessionTokenAsync ?? throw new ArgumentNullException(nameof(ensureSessionTokenAsync));
        _requestPairingAsync = requestPairingAsync ?? throw new ArgumentNullException(nameof(requestPairingAsync));

        // Best-effort first read of the current state.
        _ = RefreshStateAsync(CancellationToken.None);
    }

    /// <inheritdoc/>
    public bool IsAvailable => _isAvailable;

    /// <inheritdoc/>
    public SyncAccountState State => _state;

    /// <inheritdoc/>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Re-reads the connection state from the service. Never throws: a failed IPC read keeps the
    /// last-known state.
    /// </summary>
    public async Task RefreshStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var authResponse = await _client.GetPrivafenIdAuthStateAsync(cancellationToken).ConfigureAwait(false);
            // Availability is taken before the signed-in check, so it follows the service even
            // while signed out; SignInAsync does nothing while it is false.
            _isAvailable = authResponse.PairingAvailable;

            if (!authResponse.SignedIn)
            {
                SetState(SyncAccountState.NotSignedIn());
                return;
            }

            // If this stays null, the built state has no last sync, zero pending items, empty
            // diagnostics and the default write capability.
            GetSyncStatusResponse? syncStatus = null;
            try
            {
                syncStatus = await _client.GetSyncStatusAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Non-fatal — show the sign-in/mode from the auth-state call alone.
            }

            // A missing or unrecognised mode string gives a null Mode rather than an error.
            var mode = Enum.TryParse<PrivafenIdDeviceMode>(authResponse.Mode, ignoreCase: true, out var parsed) ? parsed : (PrivafenIdDeviceMode?)null;
            // These two fields come only from the auth-state call, so they are laid over the state
            // built from the sync status.
            var next = BuildSignedInState(authResponse.DisplayName, mode, syncStatus) with
            {
                DelegatedWritesUntilUtc = authResponse.DelegatedWritesUntilUtc,
                OrganizationName = authResponse.OrganizationName,
            };
            SetState(next);
        }
        catch
        {
            // Non-fatal — keep showing the last-known state rather than blanking the page.
        }
    }

    private SyncAccountState BuildSignedInState(string? displayName, PrivafenIdDeviceMode? mode, GetSyncStatusResponse? syncStatus)
    {
        // A missing or unrecognised capability string falls back to the enum's default value.
        var writeCapability = syncStatus is not null && Enum.TryParse<PrivafenIdWriteCapability>(syncStatus.WriteCapability, ignoreCase: true, out var parsedCapability)
            ? parsedCapability
            : default;
        var lastCycleFailed = syncStatus?.LastCycleFailed ?? false;
        // The status comes only from the last-cycle fields; ErrorMessage below is set just for the
        // four problem statuses and is null otherwise.
        var status = PrivafenIdSyncStateMapper.DeriveStatus(lastCycleFailed, syncStatus?.LastCycleOutcome, syncStatus?.LastSyncUtc);
        return new SyncAccountState
        {
            Status = status,
            Mode = mode,
            DisplayName = displayName,
            DeviceName = _lastDeviceName ?? Environment.MachineName,
            LastSyncUtc = syncStatus?.LastSyncUtc,
            WriteCapability = writeCapability,
            LastCycleFailed = lastCycleFailed,
            PendingOutboxCount = syncStatus?.PendingOutboxCount ?? 0,
            Diagnostics = syncStatus?.Diagnostics ?? Array.Empty<string>(),
            LastCycleOutcome = syncStatus?.LastCycleOutcome,
            LastPushOutcome = syncStatus?.LastPushOutcome,
            ErrorMessage = status switch
            {
                SyncAccountStatus.Offline => "Couldn't reach Privafen ID on the last attempt. Enforcement continues normally on this PC; sync will retry automatically.",
                SyncAccountStatus.Unbound => "Privafen ID doesn't show a device for this PC. If you recently changed accounts or reinstalled, pair again below.",
                SyncAccountStatus.SupervisionRevoked => "This device (or your child) was removed from your Privafen ID account. Enforcement continues normally on this PC using its last known rules; pair again below once the account is set up the way you want.",
                SyncAccountStatus.Error => "Privafen ID refused the last sync request. Enforcement continues normally on this PC; if this keeps happening, try signing out and pairing again.",
                _ => null,
            },
        };
    }

    /// <inheritdoc/>
    public async Task SignInAsync(CancellationToken cancellationToken)
    {
        if (!IsAvailable)
        {
            return;
        }

        // SigningIn is shown before the token is requested; every exit path below replaces it.
        SetState(State with { Status = SyncAccountStatus.SigningIn });

        try
        {
            // 1) Get a parent-session token; without one the account stays "not signed in".
            var token = await _ensureSessionTokenAsync(cancellationToken).ConfigureAwait(true);
            if (token is null)
            {
                SetState(SyncAccountState.NotSignedIn());
                return;
            }

            // 2) Run the pairing, then re-read the resulting state from the service.
            var (success, displayName, mode) = await _requestPairingAsync(token, cancellationToken).ConfigureAwait(true);
            if (!success)
            {
                SetState(SyncAccountState.NotSignedIn());
                return;
            }

            // The pairing result's display name is shown as DeviceName from now on. Its mode is
            // used only if the refresh, which reads the mode from the service, fails.
            _lastDeviceName = displayName;
            await RefreshStateAsync(cancellationToken).ConfigureAwait(true);
            if (State.Status == SyncAccountStatus.SigningIn)
            {
                SetState(BuildSignedInState(null, mode, null));
            }
        }
        catch
        {
            SetState(SyncAccountState.NotSignedIn());
        }
    }

    /// <inheritdoc/>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        string? token;
        try
        {
            token = await _ensureSessionTokenAsync(cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            // Nothing was sent to the service, so only the current state is re-read.
            await RefreshStateAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        // With no token, sign-out is abandoned and the current state is left untouched.
        if (token is null)
        {
            return;
        }

        try
        {
            await _client.SignOutPrivafenIdAsync(token, cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            // Fall through to re-reading whatever state the service now reports.
        }

        // This is cleared locally even if the sign-out call failed. The refresh then shows what
        // the service really reports, so a failed sign-out can reappear as signed in.
        _lastDeviceName = null;
        SetState(SyncAccountState.NotSignedIn());
        await RefreshStateAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <inheritdoc/>
    public async Task SyncNowAsync(CancellationToken cancellationToken)
    {
        // Only NotSignedIn blocks a manual sync; every other status goes on to ask for a token.
        if (State.Status == SyncAccountStatus.NotSignedIn)
        {
            return;
        }

        // A fallback refresh that fails keeps the state from before Syncing.
        var lastKnown = State;
        try
        {
            var token = await _ensureSessionTokenAsync(cancellationToken).ConfigureAwait(true);
            if (token is null)
            {
                return;
            }

            // Syncing is set only after a token exists, so a null token leaves the badge
            // unchanged.
            SetState(State with { Status = SyncAccountStatus.Syncing });

            var response = await _client.SyncNowAsync(token, cancellationToken).ConfigureAwait(true);
            // This is an exact, case-sensitive match on "Ok". Any other status, or a signed-out
            // reply, falls back to a full refresh.
            if (response.Status == "Ok" && response.SignedIn)
            {
                // Re-derive the badge fields through the same mapper, keeping the delegated-writes window
                // (while still in the future) and the organisation name from the current state.
                SetState(BuildSignedInState(State.DisplayName, State.Mode, new GetSyncStatusResponse
                {
                    SignedIn = response.SignedIn,
                    WriteCapability = response.WriteCapability,
                    LastSyncUtc = response.LastSyncUtc,
                    LastCycleFailed = response.LastCycleFailed,
                    LastCycleOutcome = response.LastCycleOutcome,
                    LastPushOutcome = response.LastPushOutcome,
                    PendingOutboxCount = response.PendingOutboxCount,
                    Diagnostics = response.Diagnostics,
                }) with
                {
                    DelegatedWritesUntilUtc = State.DelegatedWritesUntilUtc is { } until && until > DateTimeOffset.UtcNow ? until : null,
                    OrganizationName = State.OrganizationName,
                });
                return;
            }

            await RefreshStateAsync(cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            // Manual check — re-read whatever state the service now reports.
            await RefreshStateAsync(cancellationToken).ConfigureAwait(true);
        }

        if (State.Status == SyncAccountStatus.Syncing)
        {
            SetState(lastKnown);
        }
    }

    /// <summary>
    /// Raised synchronously on every call, even when the state is unchanged. After the
    /// ConfigureAwait(false) awaits in RefreshStateAsync, this can run off the UI thread.
    /// </summary>
    private void SetState(SyncAccountState next)
    {
        _state = next;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
