/*
 * Checks two services. The first words pairing failures: it hides raw error codes and adds a setup
 * warning when the flag is set. The second finds the UTC instant of the next local midnight across
 * daylight-saving changes.
 */
using TorviRo.UI.Services;

namespace TorviRo.UI.Tests;

public class PairingMessagesAndMidnightTests
{
    [Fact]
    public void Pairing_failures_are_worded_without_their_codes_and_follow_setup()
    {
        Assert.DoesNotContain("ERR_SOMETHING", PrivafenIdPairingMessages.ForBeginFailure("ERR_SOMETHING", false));
        Assert.Contains("setup can't finish", PrivafenIdPairingMessages.ForBeginFailure("Unavailable", true));
        Assert.DoesNotContain("setup", PrivafenIdPairingMessages.ForBeginFailure("Unavailable", false));
        // The label passed in is quoted in the message, so the text names whichever button the
        // caller shows.
        Assert.Contains("Press Get my code", PrivafenIdPairingMessages.ForStatusError("ERR_PAIRING_CONSUMED", false, "Get my code"));
        Assert.Contains("setup can't", PrivafenIdPairingMessages.ForStatusError("ERR_KAHFID_UNREACHABLE", true, "Retry"));
        Assert.Contains("no free seats", PrivafenIdPairingMessages.ForFleetFailure("ERR_FLEET_SEAT_LIMIT"));
    }

    [Fact]
    public void The_next_midnight_follows_the_local_calendar()
    {
        // In the spring case, 10:00 UTC is noon local, and the next midnight falls at 22:00 UTC.
        // That is an hour earlier than 24 hours after the previous midnight, which was at 23:00
        // UTC on 29 March.
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

        // 23:30 UTC is already the next day in Berlin (UTC+2 in June).
        Assert.Equal(new DateTimeOffset(2025, 6, 2, 22, 0, 0, TimeSpan.Zero),
            LocalMidnightCalculator.NextLocalMidnightUtc(new DateTimeOffset(2025, 6, 1, 23, 30, 0, TimeSpan.Zero), berlin));
        // 30 March 2025 has 23 hours there: the clocks go forward.
        Assert.Equal(new DateTimeOffset(2025, 3, 30, 22, 0, 0, TimeSpan.Zero),
            LocalMidnightCalculator.NextLocalMidnightUtc(new DateTimeOffset(2025, 3, 30, 10, 0, 0, TimeSpan.Zero), berlin));
        // Havana's clocks go from midnight to 01:00 on 9 March 2025: the evening before ends at 05:00 UTC.
        Assert.Equal(new DateTimeOffset(2025, 3, 9, 5, 0, 0, TimeSpan.Zero),
            LocalMidnightCalculator.NextLocalMidnightUtc(new DateTimeOffset(2025, 3, 9, 1, 0, 0, TimeSpan.Zero), TimeZoneInfo.FindSystemTimeZoneById("America/Havana")));
    }
}
