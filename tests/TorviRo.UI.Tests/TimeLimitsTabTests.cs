/*
 * Checks how the time-limits tab edits and offers limits. Save replaces the limit with the same
 * target and kind in place, or appends a new one. Choices gathers the targets the dialog offers
 * for each kind. The first check runs an edit through the config writer, using stubbed read, apply
 * and token functions, and captures what would be sent.
 */
using System.Text.Json;
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.Common.TimeLimits;
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class TimeLimitsTabTests
{
    /// <summary>
    /// The limits include a website target encoded through WebsiteLimitTarget, which Choices must
    /// decode back to a domain.
    /// </summary>
    private static readonly GuardConfig Config = new()
    {
        Revision = 5,
        AppRules = [new AppRule { Match = "chat.exe", Category = "social", Action = RuleAction.Block }],
        CategoryRules = [new CategoryRule { Category = "games", Action = RuleAction.Block }],
        WebsiteRules = [new WebsiteRule { Domain = "video.example", Action = RuleAction.Block }],
        TimeLimits =
        [
            new TimeLimitRule { Target = "game.exe", IsCategory = false, DailyMinutes = 60 },
            new TimeLimitRule { Target = WebsiteLimitTarget.Encode("news.example"), IsCategory = false, DailyMinutes = 30 },
            new TimeLimitRule { Target = "school", IsCategory = true, DailyMinutes = 90 },
        ],
    };

    [Fact]
    public async Task An_edited_limit_is_written_in_place_and_only_its_section_is_sent()
    {
        var sent = new List<IReadOnlyDictionary<string, JsonElement>>();
        var writer = new BlockedAppAllowance(
            () => Task.FromResult(Config),
            (_, sections, _) => { sent.Add(sections); return Task.FromResult(new ApplyConfigSectionsResponse { Status = "Ok" }); },
            _ => Task.FromResult<string?>("t"));
        // Upper-case GAME.exe still matches the game.exe limit, so the edit lands at index 0
        // rather than as a fourth entry.
        var edited = new TimeLimitRule { Target = "GAME.exe", IsCategory = false, DailyMinutes = 45, Days = [DayOfWeek.Saturday] };

        await writer.WriteAsync("timeLimits", config => TimeLimitsTab.Save(config.TimeLimits, edited));

        // There is exactly one apply call carrying exactly one section, so the rest of the config
        // is not resent.
        var section = Assert.Single(Assert.Single(sent));
        Assert.Equal("timeLimits", section.Key);
        var limits = section.Value.Deserialize<TimeLimitRule[]>(SectionPatcher.SerializerOptions)!;
        Assert.Equal([45, 30, 90], limits.Select(limit => limit.DailyMinutes));
        Assert.Equal([DayOfWeek.Saturday], limits[0].Days);
    }

    [Fact]
    public void A_new_target_is_added_last_and_a_category_never_replaces_an_app()
    {
        // The same target with IsCategory true is a different limit, so the app limit stays and
        // this one is appended.
        var limits = TimeLimitsTab.Save(Config.TimeLimits, new TimeLimitRule { Target = "game.exe", IsCategory = true, DailyMinutes = 10 });

        Assert.Equal([60, 30, 90, 10], limits.Select(limit => limit.DailyMinutes));
    }

    [Fact]
    public void The_dialog_offers_the_rules_the_inventory_and_the_limited_targets_by_kind()
    {
        var (websites, apps, categories) = TimeLimitsTab.Choices(Config,
            [new AppInventoryEntryResponse { DisplayName = "Builder", ExeName = "builder.exe" }, new AppInventoryEntryResponse { DisplayName = "Setup" }]);

        // Each list is sorted and merges rules with limit targets; apps also take the inventory,
        // so chat.exe comes from a rule and game.exe from a limit.
        Assert.Equal(["news.example", "video.example"], websites.Select(option => option.Id));
        Assert.Equal(["builder.exe", "chat.exe", "game.exe"], apps.Select(option => option.Id));
        Assert.Equal(["games", "school", "social"], categories.Select(option => option.Id));
    }
}
