/*
 * Checks how TrayStatus turns the protection mode and the removal-grace state into an icon state
 * and status rows, and that an unreachable service shows the Off icon.
 */
using TorviRo.Common.Configuration;
using TorviRo.Common.Ipc;
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class TrayStatusTests
{
    [Fact]
    public void The_tray_shows_the_mode_and_the_removal_grace_the_service_reports()
    {
        var config = new GuardConfig { Mode = ProtectionMode.AllowListOnly };

        var protecting = TrayStatus.From(config, new GetRemovalGraceStatusResponse { State = RemovalGraceStates.None });
        Assert.Equal(TrayIconState.Active, protecting.State);
        Assert.Equal(["Mode: allowed apps and sites only"], protecting.Rows);

        var running = TrayStatus.From(config, new GetRemovalGraceStatusResponse { State = RemovalGraceStates.Running, EndsNotBeforeUtc = DateTimeOffset.UtcNow.AddDays(7) });
        Assert.Equal(TrayIconState.Paused, running.State);
        // A running grace pauses the icon and adds a second row beside the mode row.
        Assert.Equal(2, running.Rows.Count);

        // A stood-down grace turns the icon Off, and a default config reads as not set up.
        var stoodDown = TrayStatus.From(new GuardConfig(), new GetRemovalGraceStatusResponse { State = RemovalGraceStates.StoodDown });
        Assert.Equal(TrayIconState.Off, stoodDown.State);
        Assert.Equal("Mode: not set up yet", stoodDown.Rows[0]);

        Assert.Equal(TrayIconState.Off, TrayStatus.Unreachable.State);
    }
}
