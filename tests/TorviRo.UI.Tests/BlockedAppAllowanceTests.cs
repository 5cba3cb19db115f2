/*
 * Tests BlockedAppAllowance, which is built from three delegates: one that reads the config, one
 * that writes sections with a base revision and a session token, and one that returns a token and
 * is told whether to refresh it. Allowing an app drops that app's rules and appends a single allow
 * rule. An ERR_LOCKED answer leads to one refreshed token and a fresh read. ERR_CONFLICT retries
 * on the returned snapshot, for three writes in all. A null token stops the call before anything
 * is read or written.
 */
using System.Text.Json;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class BlockedAppAllowanceTests
{
    /// <summary>
    /// The app is listed as "GAME.exe" while the test allows "game.exe", so the rule is matched
    /// without regard to case.
    /// </summary>
    private static GuardConfig Config(long revision) => new()
    {
        Revision = revision,
        AppRules = [new AppRule { Match = "GAME.exe", Action = RuleAction.Block }, new AppRule { Match = "chat.exe", Action = RuleAction.Block }],
    };

    /// <summary>
    /// CurrentSnapshot is what the conflict test uses to hand back a newer config for the retry.
    /// </summary>
    private static Task<ApplyConfigSectionsResponse> Answer(string status, GuardConfig? snapshot = null) =>
        Task.FromResult(new ApplyConfigSectionsResponse { Status = status, CurrentSnapshot = snapshot });

    [Fact]
    public async Task Allowing_replaces_the_apps_rules_with_one_allow_rule()
    {
        var sent = new List<(long Revision, AppRule[] Rules, string Token)>();
        var allowance = new BlockedAppAllowance(
            () => Task.FromResult(Config(4)),
            (revision, sections, token) =>
            {
                // Records what each write carried, with the appRules section decoded using the
                // same serializer options the patcher uses.
                sent.Add((revision, sections["appRules"].Deserialize<AppRule[]>(SectionPatcher.SerializerOptions)!, token));
                return Answer("Ok");
            },
            _ => Task.FromResult<string?>("t1"));

        var response = await allowance.AllowAsync("game.exe", "games", DateTimeOffset.UnixEpoch);

        Assert.Equal("Ok", response!.Status);
        var (revision, rules, token) = Assert.Single(sent);
        Assert.Equal((4L, "t1"), (revision, token));
        // The GAME.exe block rule is gone, chat.exe keeps its place, and the new rule comes last.
        Assert.Equal(["chat.exe", "game.exe"], rules.Select(rule => rule.Match));
        Assert.Equal((RuleAction.Allow, "games", DateTimeOffset.UnixEpoch), (rules[1].Action, rules[1].Category, rules[1].ExpiresAtUtc));
    }

    [Fact]
    public async Task A_locked_session_is_refreshed_once_and_the_config_reread()
    {
        var tokens = new List<string>();
        var reads = 0;
        var allowance = new BlockedAppAllowance(
            () => Task.FromResult(Config(++reads)),
            (_, _, token) => { tokens.Add(token); return Answer(tokens.Count == 1 ? "ERR_LOCKED" : "Ok"); },
            refresh => Task.FromResult<string?>(refresh ? "fresh" : "stale"));

        Assert.Equal("Ok", (await allowance.AllowAsync("game.exe", "games", null))!.Status);

        Assert.Equal(["stale", "fresh"], tokens);
        Assert.Equal(2, reads);
    }

    [Fact]
    public async Task Conflicts_retry_on_the_returned_snapshot_and_give_up_after_three()
    {
        var revisions = new List<long>();
        var allowance = new BlockedAppAllowance(
            () => Task.FromResult(Config(1)),
            (revision, _, _) => { revisions.Add(revision); return Answer("ERR_CONFLICT", Config(revision + 1)); },
            _ => Task.FromResult<string?>("t"));

        Assert.Equal("ERR_CONFLICT", (await allowance.AllowAsync("game.exe", "games", null))!.Status);

        Assert.Equal([1L, 2L, 3L], revisions);
    }

    [Fact]
    public async Task A_cancelled_PIN_prompt_writes_nothing()
    {
        var allowance = new BlockedAppAllowance(
            () => throw new InvalidOperationException("read"),
            (_, _, _) => throw new InvalidOperationException("write"),
            _ => Task.FromResult<string?>(null));

        Assert.Null(await allowance.AllowAsync("game.exe", "games", null));
    }
}
