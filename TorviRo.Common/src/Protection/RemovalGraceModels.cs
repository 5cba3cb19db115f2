using System;

namespace TorviRo.Common.Protection
{
    /// <summary>
    /// Settings for the removal grace: a countdown that begins when this PC is confirmed
    /// removed and runs before unattended removal.
    /// </summary>
    public sealed record RemovalGraceOptions
    {
        /// <summary>Default settings.</summary>
        public static RemovalGraceOptions Production { get; } = new();

        /// <summary>The countdown length (seven days).</summary>
        public TimeSpan GraceLength { get; init; } = TimeSpan.FromDays(7);

        /// <summary>
        /// Production is built through this constructor, so it carries the initializer defaults: a
        /// seven-day grace, a one-minute uptime step and a five-minute persist interval.
        /// </summary>
        public RemovalGraceOptions()
        {
        }

        /// <summary>
        /// The tamper clock's tick quantum: how much uptime may be counted as elapsed per clock
        /// advance.
        /// </summary>
        public TimeSpan UptimeStep { get; init; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The tamper clock's persistence cadence: the persisted watermark is written at most
        /// once per interval as real time advances.
        /// </summary>
        public TimeSpan PersistInterval { get; init; } = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Tray-facing projection of the removal grace state.
    /// </summary>
    public sealed record RemovalGraceView
    {
        /// <summary>The quiet no-active-removal state.</summary>
        public static RemovalGraceView None { get; } = new() { Phase = RemovalGracePhase.None };

        /// <summary>
        /// Required, so every view must state its phase. None is the only shared instance; it has
        /// RemovalGracePhase.None and leaves every timestamp null.
        /// </summary>
        public required RemovalGracePhase Phase { get; init; }

        public RemovalGraceMode Mode { get; init; }

        public DateTimeOffset? NoticedAtUtc { get; init; }

        public DateTimeOffset? EndsNotBeforeUtc { get; init; }

        public DateTimeOffset? StoodDownSinceUtc { get; init; }
    }
}
