using System;

namespace TorviRo.UI.Services;

/// <summary>
/// Pure calendar math for the temporary-unlock "until midnight" choice, taking explicit zone/instant
/// values.
/// </summary>
public static class LocalMidnightCalculator
{
    /// <summary>
    /// Converts <paramref name="timeProvider"/>'s current instant into <paramref name="localTimeZone"/>'s
    /// local clock, advances to that zone's next calendar midnight, and converts back to UTC. Converting
    /// the local next-day date (rather than adding 24 hours to an instant) keeps 23- or 25-hour days on
    /// the correct local midnight.
    /// </summary>
    public static DateTimeOffset NextLocalMidnightUtc(TimeProvider timeProvider, TimeZoneInfo localTimeZone) =>
        NextLocalMidnightUtc(timeProvider.GetUtcNow(), localTimeZone);

    public static DateTimeOffset NextLocalMidnightUtc(DateTimeOffset nowUtc, TimeZoneInfo localTimeZone)
    {
        ArgumentNullException.ThrowIfNull(localTimeZone);
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, localTimeZone);
        // Kind is set to Unspecified because ConvertTimeToUtc throws for a Local or Utc DateTime
        // whose zone does not match. Example: in a UTC+2 zone, 21:30 UTC is 23:30 local, and the
        // next midnight is 22:00 UTC.
        var nextMidnightLocal = DateTime.SpecifyKind(localNow.Date.AddDays(1), DateTimeKind.Unspecified);
        // If midnight falls inside a daylight-saving gap in this zone, the local time is invalid
        // (ConvertTimeToUtc would throw); the day then ends one tick after its last valid tick.
        var nextMidnightUtc = localTimeZone.IsInvalidTime(nextMidnightLocal)
            ? TimeZoneInfo.ConvertTimeToUtc(nextMidnightLocal.AddTicks(-1), localTimeZone).AddTicks(1)
            : TimeZoneInfo.ConvertTimeToUtc(nextMidnightLocal, localTimeZone);
        return new DateTimeOffset(nextMidnightUtc, TimeSpan.Zero);
    }
}
