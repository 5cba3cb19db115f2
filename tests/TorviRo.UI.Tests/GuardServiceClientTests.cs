/*
 * Tests GuardServiceClient over a real named pipe. ServeOnceAsync stands in for the service: it
 * accepts one connection, reads one framed request, writes each prepared answer envelope in order,
 * and then disposes the pipe. The tests check that requests carry the right kind, token and body.
 * They also check that an Error envelope becomes an exception, that device modes map to wire
 * strings, that pushed notifications each raise their own event, and that the pause dialog answers
 * through the client.
 */
using System.IO.Pipes;
using System.Text.Json;
using TorviRo.Common.Ipc;
using TorviRo.Common.PrivafenId;
using TorviRo.UI.Pause;
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class GuardServiceClientTests
{
    /// <summary>
    /// The GUID suffix gives each test instance its own pipe name, so tests do not connect to each
    /// other's servers.
    /// </summary>
    private readonly string _pipe = "torviro-test-" + Guid.NewGuid().ToString("N");

    internal static NamedPipeServerStream Listen(string pipe) =>
        new(pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>Accepts one connection, reads its request, writes the given answers and hangs up.</summary>
    internal static Task<IpcEnvelope> ServeOnceAsync(string pipe, params IpcEnvelope[] answers) => ServeOnceAsync(Listen(pipe), () => { }, answers);

    /// <summary>As above on a listener already waiting; <paramref name="connected"/> runs before the answer, so a next listener waits by then.</summary>
    internal static async Task<IpcEnvelope> ServeOnceAsync(NamedPipeServerStream listener, Action connected, params IpcEnvelope[] answers)
    {
        // The helper takes ownership of the listener, and disposing it on return closes the pipe
        // after the last answer.
        await using var server = listener;
        await server.WaitForConnectionAsync();
        // Runs right after the client connects and before the request is read.
        connected();
        // leaveOpen leaves closing the stream to the server variable above rather than to the
        // reader.
        using var reader = new StreamReader(server, leaveOpen: true);
        var request = await IpcFraming.ReadAsync(reader);
        // Every answer is written before the pipe closes, so a subscriber receives them all as one
        // stream.
        foreach (var answer in answers)
        {
            await IpcFraming.WriteAsync(server, answer);
        }

        return request!;
    }

    [Fact]
    public async Task A_call_sends_its_kind_token_and_body_and_returns_the_answer()
    {
        // The server is started but not awaited, so it waits while the client call below connects.
        var served = ServeOnceAsync(_pipe, IpcEnvelope.Create(IpcMethods.ApplyConfigSections,
            new ApplyConfigSectionsResponse { Status = "ERR_CONFLICT", Revision = 8 }));
        var sections = new Dictionary<string, JsonElement> { ["safeInternetEnabled"] = JsonSerializer.SerializeToElement(false) };

        var response = await new GuardServiceClient(_pipe).ApplySectionsAsync(7, sections, "token-1");

        var request = await served;
        Assert.Equal((IpcMethods.ApplyConfigSections, "token-1"), (request.Kind, request.SessionToken));
        var body = request.BodyAs<ApplyConfigSectionsRequest>();
        Assert.Equal(7, body.BaseRevision);
        Assert.False(body.Sections["safeInternetEnabled"].GetBoolean());
        // ERR_CONFLICT comes back as an ordinary status with the revision, not as an exception.
        Assert.Equal(("ERR_CONFLICT", 8L), (response.Status, response.Revision));
    }

    [Fact]
    public async Task An_error_answer_throws_with_its_code()
    {
        var served = ServeOnceAsync(_pipe, IpcEnvelope.Create(IpcMethods.Error, new IpcErrorResponse { Error = "ERR_INVALID", Message = "bad body" }));

        // An envelope of kind Error becomes an InvalidOperationException whose message carries the
        // error code.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new GuardServiceClient(_pipe).GetConfigAsync());

        Assert.Contains("ERR_INVALID", error.Message);
        // The GetConfig request is still sent and recorded, even though the answer is an error.
        Assert.Equal(IpcMethods.GetConfig, (await served).Kind);
    }

    [Theory]
    [InlineData(PrivafenIdDeviceMode.DedicatedChild, PrivafenIdPairingMode.Create)]
    [InlineData(PrivafenIdDeviceMode.Shared, PrivafenIdPairingMode.Shared)]
    [InlineData(PrivafenIdDeviceMode.Fleet, PrivafenIdPairingMode.Fleet)]
    public async Task Pairing_sends_the_wire_mode_of_the_device_mode(PrivafenIdDeviceMode mode, string wireMode)
    {
        var served = ServeOnceAsync(_pipe, IpcEnvelope.Create(IpcMethods.BeginPrivafenIdPairing,
            new BeginPrivafenIdPairingResponse { Status = "Ok", Available = true, Code = "123456" }));

        // The mode is passed as the enum, and the request body must carry the matching wire
        // string.
        var response = await new GuardServiceClient(_pipe).BeginPrivafenIdPairingAsync("t", mode, "Sam", "2468", "PC");

        var body = (await served).BodyAs<BeginPrivafenIdPairingRequest>();
        Assert.Equal((wireMode, "Sam", "2468", "PC"), (body.Mode, body.ChildName, body.LockPin, body.DeviceName));
        Assert.Equal("123456", response.Code);
    }

    [Fact]
    public async Task The_subscription_raises_one_event_per_pushed_kind()
    {
        var now = DateTimeOffset.UtcNow;
        // Six notifications of different kinds come in one connection, to check that each is sent
        // to its own event.
        var served = ServeOnceAsync(_pipe,
            IpcEnvelope.Create(IpcMethods.AppBlocked, new AppBlockedNotification { ExeName = "game.exe", DisplayName = "Game", RuleOrigin = "app", BlockedAtUtc = now, WasLimitExceeded = true }),
            IpcEnvelope.Create(IpcMethods.ShortFormFeedBlocked, new ShortFormFeedBlockedNotification { PlatformId = "feed-x" }),
            IpcEnvelope.Create(IpcMethods.PauseRequested, new PauseRequestedNotification { PauseId = "p1", ExeName = "chat.exe", DisplayName = "Chat", DurationSeconds = 10 }),
            IpcEnvelope.Create(IpcMethods.LimitWarning, new LimitWarningNotification { Target = "games", IsCategory = true, RemainingMinutes = 5, DisplayName = "Games" }),
            IpcEnvelope.Create(IpcMethods.BrowserClosed, new BrowserClosedNotification { DisplayName = "Browser X" }),
            IpcEnvelope.Create(IpcMethods.ConfigChanged, new ConfigChangedNotification { Revision = 3, ChangedSections = ["appRules"], Origin = "ui" }));
        var client = new GuardServiceClient(_pipe);
        var seen = new List<string>();
        // Comparing BlockedAtUtc with now shows that the timestamp survives the round trip
        // unchanged.
        client.AppBlocked += (_, n) => seen.Add($"{n.ExeName} {n.WasLimitExceeded} {n.BlockedAtUtc == now}");
        client.ShortFormFeedBlocked += (_, n) => seen.Add(n.PlatformId);
        client.PauseRequested += (_, n) => seen.Add(n.PauseId);
        client.LimitWarning += (_, n) => seen.Add($"{n.Target} {n.IsCategory} {n.RemainingMinutes}");
        client.BrowserClosed += (_, n) => seen.Add(n.DisplayName);
        client.ConfigChanged += (_, n) => seen.Add($"{n.Revision}");

        await client.SubscribeAsync(CancellationToken.None);

        Assert.Equal(IpcMethods.Subscribe, (await served).Kind);
        // Each event fires once, in the order it was pushed.
        Assert.Equal(["game.exe True True", "feed-x", "p1", "games True 5", "Browser X", "3"], seen);
    }

    [Fact]
    public async Task The_pause_popup_answers_through_the_client_and_reopens_on_TooEarly()
    {
        var served = ServeOnceAsync(_pipe, IpcEnvelope.Create(IpcMethods.AnswerPause, new AnswerPauseResponse { Status = "TooEarly" }));
        var client = new GuardServiceClient(_pipe);
        // The dialog is given the client's AnswerPauseAsync as its way to send the answer.
        var viewModel = new PauseDialogViewModel(
            new PauseRequestedNotification { PauseId = "p1", ExeName = "chat.exe", DisplayName = "Chat", DurationSeconds = 0 },
            client.AnswerPauseAsync);

        // A TooEarly answer makes ContinueAsync report false.
        Assert.False(await viewModel.ContinueAsync());

        var body = (await served).BodyAs<AnswerPauseRequest>();
        Assert.Equal(("p1", "continue"), (body.PauseId, body.Answer));
        // After TooEarly, the dialog stays unable to continue.
        Assert.False(viewModel.CanContinue);
    }
}
