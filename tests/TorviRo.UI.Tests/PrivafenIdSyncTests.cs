/*
 * Checks the Privafen ID sync provider and its status card over a real named pipe. Each test
 * scripts the service's answers in order, drives the provider through its first read, sign-in and
 * sync-now, and then inspects the joined state and the requests sent. The provider merges the
 * auth-state answer with the sync-status answer into one state and keeps the last known state when
 * a read fails. The card turns that state into owner, next-sync, direction and activity text.
 */
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Sync;
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class PrivafenIdSyncTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own pipe name.
    /// </summary>
    private readonly string _pipe = "torviro-test-" + Guid.NewGuid().ToString("N");

    /// <summary>Serves one connection per answer, in order, and returns the requests; the next listener waits before each answer.</summary>
    private async Task<List<IpcEnvelope>> ServeAsync(params IpcEnvelope[] answers)
    {
        var requests = new List<IpcEnvelope>();
        var listener = GuardServiceClientTests.Listen(_pipe);
        foreach (var answer in answers)
        {
            // The callback replaces listener, so the DisposeAsync below closes the one left
            // waiting after the last answer.
            requests.Add(await GuardServiceClientTests.ServeOnceAsync(listener, () => listener = GuardServiceClientTests.Listen(_pipe), answer));
        }

        await listener.DisposeAsync();
        return requests;
    }

    /// <summary>
    /// With no paired mode, every pairing call throws; with one, pairing reports success with the
    /// device name Den PC and that mode.
    /// </summary>
    private PrivafenIdSyncProvider Provider(Func<string?> token, PrivafenIdDeviceMode? pairedMode = null) =>
        new(new GuardServiceClient(_pipe), _ => Task.FromResult(token()), (_, _) => pairedMode is null
            ? throw new InvalidOperationException("no pairing here")
            : Task.FromResult<(bool, string?, PrivafenIdDeviceMode?)>((true, "Den PC", pairedMode)));

    /// <summary>Waits for the provider's own first read, which its constructor starts.</summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        // 500 tries of 10 ms give the condition about five seconds before the final assertion
        // fails.
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(10);
        }

        Assert.True(condition());
    }

    /// <summary>
    /// PairingAvailable follows signedIn, so a signed-out answer also reports pairing as
    /// unavailable.
    /// </summary>
    private static IpcEnvelope Auth(bool signedIn, string? mode = null, string? name = null, string? organization = null, DateTimeOffset? until = null) =>
        IpcEnvelope.Create(IpcMethods.PrivafenIdGetAuthState, new GetPrivafenIdAuthStateResponse
        {
            SignedIn = signedIn, PairingAvailable = signedIn, Mode = mode, DisplayName = name, OrganizationName = organization, DelegatedWritesUntilUtc = until,
        });

    [Fact]
    public async Task The_state_joins_auth_state_and_sync_status_and_sync_now_renews_it()
    {
        var until = DateTimeOffset.UtcNow.AddMinutes(10);
        var served = ServeAsync(
            Auth(true, "DedicatedChild", "Sam", until: until),
            IpcEnvelope.Create(IpcMethods.GetSyncStatus, new GetSyncStatusResponse
            {
                SignedIn = true, WriteCapability = "Refused", LastCycleFailed = true, LastCycleOutcome = "DeviceNotFound", PendingOutboxCount = 2,
            }),
            IpcEnvelope.Create(IpcMethods.SyncNow, new SyncNowResponse { Status = "Ok", SignedIn = true, WriteCapability = "Permitted", LastCycleOutcome = "Applied" }));
        // Null comes out first, so the first sync-now has no token and leaves the state untouched;
        // only the second sends a request, carrying t1.
        var tokens = new Queue<string?>([null, "t1"]);
        var provider = Provider(tokens.Dequeue);

        // The sync status reports DeviceNotFound, which turns a signed-in account into Unbound,
        // while mode, name and approval time still come from the auth answer.
        await UntilAsync(() => provider.State.Status == SyncAccountStatus.Unbound);
        var state = provider.State;
        Assert.Equal((PrivafenIdDeviceMode.DedicatedChild, "Sam", PrivafenIdWriteCapability.Refused, 2, until),
            (state.Mode, state.DisplayName, state.WriteCapability, state.PendingOutboxCount, state.DelegatedWritesUntilUtc));
        Assert.Contains("pair again", state.ErrorMessage);

        await provider.SyncNowAsync(CancellationToken.None);
        Assert.Same(state, provider.State);
        await provider.SyncNowAsync(CancellationToken.None);

        state = provider.State;
        // After the sync, status and capability come from the sync-now answer, but the name and
        // approval time survive from the first auth answer, and the error is cleared.
        Assert.Equal((SyncAccountStatus.SignedIn, PrivafenIdWriteCapability.Permitted, "Sam", until, (string?)null),
            (state.Status, state.WriteCapability, state.DisplayName, state.DelegatedWritesUntilUtc, state.ErrorMessage));
        var requests = await served;
        Assert.Equal([IpcMethods.PrivafenIdGetAuthState, IpcMethods.GetSyncStatus, IpcMethods.SyncNow], requests.Select(request => request.Kind));
        Assert.Equal("t1", requests[2].SessionToken);

        var card = new PrivafenIdSyncCardViewModel(state);
        // With the approval time ten minutes ahead, the card reports sending on parent approval,
        // and a missing push outcome reads as not attempted.
        Assert.Equal(("Set up for: Sam", true, "Last cycle — receiving: applied; sending: not attempted."),
            (card.OwnerText, card.IsSendingOnParentApproval, card.ActivitySummaryText));
    }

    [Fact]
    public async Task Signed_out_without_pairing_it_neither_signs_in_nor_syncs()
    {
        var served = ServeAsync(Auth(false));
        var asked = 0;
        // asked counts token requests; its staying at zero shows that neither sign-in nor sync-now
        // asked for one.
        var provider = Provider(() => $"t{++asked}");

        await served;
        await UntilAsync(() => !provider.IsAvailable);
        await provider.SignInAsync(CancellationToken.None);
        await provider.SyncNowAsync(CancellationToken.None);

        Assert.Equal((SyncAccountStatus.NotSignedIn, 0), (provider.State.Status, asked));
    }

    [Fact]
    public async Task Failed_reads_keep_the_last_known_state_and_a_refused_sync_reads_it_again()
    {
        var failed = IpcEnvelope.Create(IpcMethods.Error, new IpcErrorResponse { Error = "ERR_INVALID" });
        var refused = IpcEnvelope.Create(IpcMethods.SyncNow, new SyncNowResponse { Status = "ERR_LOCKED", SignedIn = true });
        var served = ServeAsync(Auth(true, "fleet", organization: "School"), failed, refused, failed, failed, refused, Auth(false));
        var provider = Provider(() => "t", PrivafenIdDeviceMode.Shared);

        // The mode arrives as lowercase fleet and still reads as Fleet, and the failed status read
        // right after it leaves the capability Unknown.
        await UntilAsync(() => provider.State.Mode == PrivafenIdDeviceMode.Fleet);
        var state = provider.State;
        Assert.Equal((SyncAccountStatus.SignedIn, PrivafenIdWriteCapability.Unknown, "School"),
            (state.Status, state.WriteCapability, state.OrganizationName));

        // Neither Checking nor Connecting outlives a re-read that fails.
        await provider.SyncNowAsync(CancellationToken.None);
        Assert.Same(state, provider.State);
        // Sign-in takes its device name and mode from the pairing function, replacing Fleet with
        // Shared.
        await provider.SignInAsync(CancellationToken.None);
        Assert.Equal((SyncAccountStatus.SignedIn, PrivafenIdDeviceMode.Shared, "Den PC"),
            (provider.State.Status, provider.State.Mode, provider.State.DeviceName));

        // The last scripted answer reports signed out, and this refused sync reads it back as
        // NotSignedIn; the count of seven confirms that every answer was requested.
        await provider.SyncNowAsync(CancellationToken.None);
        Assert.Equal(SyncAccountStatus.NotSignedIn, provider.State.Status);
        Assert.Equal(7, (await served).Count);
    }

    [Fact]
    public void The_card_words_owner_next_sync_direction_and_activity()
    {
        var last = new DateTimeOffset(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var shared = new PrivafenIdSyncCardViewModel(new()
        {
            Status = SyncAccountStatus.SignedIn, Mode = PrivafenIdDeviceMode.Shared, LastSyncUtc = last,
            WriteCapability = PrivafenIdWriteCapability.Refused, LastCycleOutcome = "Forbidden", LastPushOutcome = "Whatever",
        });
        Assert.Equal("Shared between you and your child", shared.OwnerText);
        // In Shared mode the next sync is estimated at 330 seconds after the last one, shown in
        // local time.
        Assert.Equal($"Next sync: around {last.AddSeconds(330).ToLocalTime():HH:mm} (estimate)", shared.NextSyncText);
        Assert.StartsWith("Read-only", shared.CapabilityText);
        // A push outcome the card does not recognize reads as unknown, while Forbidden reads as
        // refused.
        Assert.Equal("Last cycle — receiving: refused by Privafen ID; sending: unknown.", shared.ActivitySummaryText);

        var fleet = new PrivafenIdSyncCardViewModel(new()
        {
            Status = SyncAccountStatus.SignedIn, Mode = PrivafenIdDeviceMode.Fleet, LastSyncUtc = last, DelegatedWritesUntilUtc = DateTimeOffset.UtcNow.AddHours(1),
        });
        // Fleet mode shows a fixed one-minute check and does not report sending on approval, even
        // with an approval time an hour ahead.
        Assert.Equal(("Managed by your organization", "Checks for policy changes every minute.", false), (fleet.OwnerText, fleet.NextSyncText, fleet.IsSendingOnParentApproval));
        Assert.StartsWith("Receiving policy — Your organization's rules", fleet.CapabilityText);

        // A lapsed approval must not read as sending allowed while the button offers to allow it.
        var lapsed = new PrivafenIdSyncCardViewModel(new()
        {
            Status = SyncAccountStatus.Offline, Mode = PrivafenIdDeviceMode.DedicatedChild, LastSyncUtc = last,
            DelegatedWritesUntilUtc = DateTimeOffset.UtcNow.AddMinutes(-1), WriteCapability = PrivafenIdWriteCapability.Refused,
        });
        // Without a display name the owner falls back to this child. Offline leaves the next-sync
        // text empty, and a last sync time with no cycle outcome still reads as no cycle run.
        Assert.Equal(("Set up for: this child", "", false, "No sync cycle has run yet."), (lapsed.OwnerText, lapsed.NextSyncText, lapsed.IsSendingOnParentApproval, lapsed.ActivitySummaryText));
        Assert.StartsWith("Receiving only", lapsed.CapabilityText);

        var signedOut = new PrivafenIdSyncCardViewModel(SyncAccountState.NotSignedIn());
        Assert.Equal(("", ""), (signedOut.OwnerText, signedOut.ActivitySummaryText));
        Assert.StartsWith("Sync direction is not confirmed yet", signedOut.CapabilityText);
    }
}
