/*
 * Tests how a typed app name is matched against a list of display names and exe names, which typed
 * names are allowed to go to an online lookup, and which lock PINs are accepted. The local
 * matching and the online query filter are separate checks, and the PIN rules are tested on their
 * own.
 */
using TorviRo.Common.Inventory;
using TorviRo.Common.PrivafenId;

namespace TorviRo.Common.Tests;

public class AppNameAndLockPinTests
{
    /// <summary>
    /// The list holds a blank exe name, a display name used twice and two exe names that differ
    /// only in case, so the tests can check skipping and de-duplication.
    /// </summary>
    private static readonly (string DisplayName, string ExeName)[] Inventory =
    [
        ("Roblox Player", "RobloxPlayerBeta.exe"), ("Roblox", " "), ("Roblox", "roblox.exe"),
        ("Minecraft", "Minecraft.exe"), ("Roblox Studio", "ROBLOXPLAYERBETA.EXE"),
    ];

    [Fact]
    public void A_typed_app_name_resolves_to_the_exe_of_a_local_app()
    {
        // The typed name is trimmed and matched case-insensitively on the display name, and the
        // first "Roblox" entry is passed over because its exe name is blank.
        Assert.Equal("roblox.exe", FriendlyAppNameResolver.ResolveLocal(" ROBLOX ", Inventory));
        Assert.Equal("RobloxPlayerBeta.exe", FriendlyAppNameResolver.ResolveLocal("robloxplayerbeta", Inventory));
        // A single resolve needs a whole-name match, so the prefix "Rob" gives null here even
        // though it yields candidates below.
        Assert.Null(FriendlyAppNameResolver.ResolveLocal("Rob", Inventory));
        Assert.Null(FriendlyAppNameResolver.ResolveLocal("Roblox", null));

        // "rob" is a prefix of three exe names, but the upper-case duplicate is dropped and
        // inventory order is kept.
        Assert.Equal(["RobloxPlayerBeta.exe", "roblox.exe"], FriendlyAppNameResolver.ResolveLocalCandidates("rob", Inventory, 5));
        Assert.Equal(["Minecraft.exe"], FriendlyAppNameResolver.ResolveLocalCandidates("minecraft.e", Inventory, 5));
        Assert.Single(FriendlyAppNameResolver.ResolveLocalCandidates("r", Inventory, 1));
        Assert.Empty(FriendlyAppNameResolver.ResolveLocalCandidates(" ", Inventory, 5));
    }

    [Fact]
    public void Only_a_plausible_app_name_is_looked_up_online()
    {
        Assert.Equal("Minecraft Launcher", OnlineAppNameQuery.Normalize("  Minecraft   Launcher "));
        // A single character, a name made only of digits, a path and an over-long string are all
        // refused.
        Assert.All(new[] { null, "x", "2048", @"C:\Games\x", new string('a', OnlineAppNameQuery.MaxLength + 1) },
            typed => Assert.Null(OnlineAppNameQuery.Normalize(typed)));
    }

    [Fact]
    public void The_lock_PIN_is_six_to_ten_ASCII_digits()
    {
        Assert.True(LockPinRules.IsValid("123456") && LockPinRules.IsValid("1234567890"));
        Assert.All(new[] { null, "12345", "12345678901" }, pin => Assert.Equal("The lock PIN must be 6 to 10 digits.", LockPinRules.Describe(pin)));
        // Arabic-Indic digits count as digits to Unicode but are refused here, so only ASCII 0 to
        // 9 pass.
        Assert.All(new[] { "12345a", "١٢٣٤٥٦" }, pin => Assert.Equal("The lock PIN must contain digits only.", LockPinRules.Describe(pin)));
    }
}
