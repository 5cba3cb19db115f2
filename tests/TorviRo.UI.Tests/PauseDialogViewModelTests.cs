/*
 * Checks the pause dialog's view model against a controllable clock and a stubbed reply function.
 * Continue stays locked until the countdown ends and then sends the answer continue; a refused or
 * failed reply keeps the dialog open with a reason. At the open limit only Close remains, and a
 * session check decides whether a pause belongs to this session.
 */
using TorviRo.Common.Ipc;
using TorviRo.UI.Pause;

namespace TorviRo.UI.Tests;

public class PauseDialogViewModelTests
{
    /// <summary>
    /// Time moves only when a test sets Now, so the countdown can be stepped exactly.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static PauseRequestedNotification Pause(int seconds = 10, bool limitReached = false, int sessionId = 0) =>
        new() { PauseId = "p1", ExeName = "chat.exe", DisplayName = "Chat", DurationSeconds = seconds, LimitReached = limitReached, SessionId = sessionId };

    [Fact]
    public async Task Continue_waits_for_the_countdown_then_closes_on_Ok()
    {
        var clock = new Clock();
        var answers = new List<string>();
        var viewModel = new PauseDialogViewModel(Pause(), (_, answer) => { answers.Add(answer); return Task.FromResult("Ok"); }, clock);

        // Before the countdown ends, Continue returns false without calling the reply function,
        // which is why answers holds a single entry at the end.
        Assert.False(await viewModel.ContinueAsync());
        clock.Now = clock.Now.AddSeconds(9.5);
        // With 0.5 s of 10 left the countdown shows 1, so part seconds round up.
        Assert.Equal("1", viewModel.CountdownText);
        clock.Now = clock.Now.AddSeconds(0.5);

        Assert.True(await viewModel.ContinueAsync());
        Assert.Equal(["continue"], answers);
    }

    [Theory]
    [InlineData("WrongSession", "could not confirm")]
    [InlineData(null, "Could not reach PrivafenGuard: down")]
    public async Task A_refused_or_failed_continue_reopens_with_the_reason(string? status, string error)
    {
        var viewModel = new PauseDialogViewModel(Pause(seconds: 0),
            (_, _) => status is null ? throw new IOException("down") : Task.FromResult(status));

        Assert.False(await viewModel.ContinueAsync());

        Assert.Contains(error, viewModel.Error);
        Assert.True(viewModel.CanContinue);
    }

    [Fact]
    public async Task At_the_limit_only_Close_remains_and_only_WrongSession_keeps_it_open()
    {
        var status = "WrongSession";
        var viewModel = new PauseDialogViewModel(Pause(seconds: 0, limitReached: true), (_, _) => Task.FromResult(status));

        Assert.False(viewModel.CanContinue);
        Assert.Equal("Close", viewModel.CancelLabel);
        Assert.False(await viewModel.CancelAsync());
        status = "Ok";
        Assert.True(await viewModel.CancelAsync());
    }

    [Fact]
    public void A_pause_is_shown_for_this_session_or_an_unknown_one()
    {
        // Session 0 counts as unknown and matches any session.
        Assert.True(PauseDialogViewModel.IsForSession(Pause(sessionId: 0), 2));
        Assert.True(PauseDialogViewModel.IsForSession(Pause(sessionId: 2), 2));
        Assert.False(PauseDialogViewModel.IsForSession(Pause(sessionId: 3), 2));
    }
}
