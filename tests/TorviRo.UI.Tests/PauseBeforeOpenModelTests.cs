/*
 * Checks the model behind the pause-before-open list: row order, validation of a typed app name
 * and an open limit, and the add, replace, remove and duration edits. These edits refuse to touch
 * entries the organization manages. Every edit returns the updated settings and an error text, and
 * leaves the settings it was given unchanged.
 */
using TorviRo.Common.Configuration;
using TorviRo.UI.Pause;

namespace TorviRo.UI.Tests;

public class PauseBeforeOpenModelTests
{
    private static PauseEntry App(string target, bool managed = false) => new() { Kind = PauseTargetKind.App, Target = target, Managed = managed };

    /// <summary>
    /// Shared by all tests, so an edit that changed it in place would leak into the others; the
    /// last test checks its count stays at three.
    /// </summary>
    private static readonly MindfulPauseSettings Settings = new() { Entries = [App("draw.exe"), App("chat.exe"), App("work.exe", managed: true)] };

    [Fact]
    public void Rows_list_managed_entries_first_then_by_target()
    {
        Assert.Equal(["work.exe", "chat.exe", "draw.exe"], PauseBeforeOpenModel.Rows(Settings, PauseTargetKind.App).Select(row => row.Title));
        Assert.Empty(PauseBeforeOpenModel.Rows(Settings, PauseTargetKind.Website));
    }

    [Fact]
    public void Typed_targets_and_limits_are_checked()
    {
        // The name is trimmed, but its case is kept.
        Assert.Equal(("Notes.EXE", null), PauseBeforeOpenModel.ValidateTarget(PauseTargetKind.App, " Notes.EXE "));
        Assert.Contains("not a full path", PauseBeforeOpenModel.ValidateTarget(PauseTargetKind.App, @"C:\Apps\notes.exe").Error);
        Assert.Contains("must end with .exe", PauseBeforeOpenModel.ValidateTarget(PauseTargetKind.App, "notes").Error);
        // Blank input means no limit and is not an error; 999 is accepted and 1000 is rejected.
        Assert.Equal(((int?)null, (string?)null), PauseBeforeOpenModel.ParseLimit(" "));
        Assert.Equal((999, (string?)null), PauseBeforeOpenModel.ParseLimit("999"));
        Assert.NotNull(PauseBeforeOpenModel.ParseLimit("1000").Error);
    }

    [Fact]
    public void Managed_entries_and_durations_cannot_be_changed()
    {
        Assert.Equal("Your organization already manages a pause for that.", PauseBeforeOpenModel.Add(Settings, App("work.exe")).Error);
        // Entries are addressed by kind and target, as in app:chat.exe, and replacing one with a
        // target already on the list is refused.
        Assert.Equal("That one is already on the list.", PauseBeforeOpenModel.Replace(Settings, "app:chat.exe", App("draw.exe")).Error);
        Assert.Equal("Managed by your organization.", PauseBeforeOpenModel.Remove(Settings, "app:work.exe").Error);
        Assert.Equal("Managed by your organization.", PauseBeforeOpenModel.WithDuration(Settings with { ManagedDurationSeconds = 5 }, 5).Error);
        Assert.NotNull(PauseBeforeOpenModel.WithDuration(Settings, 121).Error);
    }

    [Fact]
    public void Edits_return_new_settings_and_keep_the_entry_in_place()
    {
        var (added, _) = PauseBeforeOpenModel.Add(Settings, App("game.exe", managed: true));
        // An added entry is stored as not managed, even when the caller marked it managed.
        Assert.False(added.Entries[^1].Managed);
        var (replaced, _) = PauseBeforeOpenModel.Replace(added, "app:chat.exe", App("talk.exe") with { DailyOpenLimit = 3 });
        Assert.Equal(["draw.exe", "talk.exe", "work.exe", "game.exe"], replaced.Entries.Select(entry => entry.Target));
        Assert.Equal(3, PauseBeforeOpenModel.Remove(replaced, "app:draw.exe").Updated.Entries.Count);
        Assert.Equal(3, Settings.Entries.Count);
    }
}
