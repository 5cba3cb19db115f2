/*
 * Holds each browser's time first seen below the minimum extension version and the last notice
 * time; Empty uses case-insensitive keys and has no notice shown.
 */
using System;
using System.Collections.Generic;

namespace TorviRo.Common.Browsers
{
    public sealed record ExtensionUpdateNoticeState(
        IReadOnlyDictionary<string, DateTimeOffset> FirstSeenBelowUtc,
        DateTimeOffset? LastShownUtc)
    {
        public static ExtensionUpdateNoticeState Empty { get; } = new(
            new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase),
            null);
    }
}
