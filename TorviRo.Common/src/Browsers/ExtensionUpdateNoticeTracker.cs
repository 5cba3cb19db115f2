/*
 * Decides whether to raise a tray notice about an outdated browser extension, keeping per-browser
 * timestamps in a store between calls. Each Evaluate loads the saved state, rebuilds the set of
 * installed browsers still below the minimum with their first-seen times, and may pick one to
 * name. A notice needs both the grace period passed for that browser and the show interval passed
 * since the last notice. State is saved only when the call changed something, under a lock shared
 * by all calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviRo.Common.Browsers;

public sealed class ExtensionUpdateNoticeTracker
{
    /// <summary>
    /// Caps the rebuilt map so the stored state stays bounded; browsers beyond the cap are dropped.
    /// </summary>
    public const int MaxTrackedBrowsers = 32;

    public static readonly TimeSpan BelowMinimumGrace = TimeSpan.FromHours(24);
    public static readonly TimeSpan ShowInterval = TimeSpan.FromHours(24);

    private readonly IExtensionUpdateNoticeStateStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();

    public ExtensionUpdateNoticeTracker(IExtensionUpdateNoticeStateStore store, TimeProvider? timeProvider = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ExtensionUpdateNotice? Evaluate(IReadOnlyList<ExtensionVersionObservation> browsers)
    {
        ArgumentNullException.ThrowIfNull(browsers);

        lock (_gate)
        {
            var now = _timeProvider.GetUtcNow();
            var state = _store.Load();
            // Rebuilt on each call, so browsers that are no longer reported, uninstalled or
            // upgraded fall out of the saved state.
            var firstSeen = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            var changed = false;

            foreach (var browser in browsers)
            {
                if (string.IsNullOrWhiteSpace(browser.ProcessName) || !browser.IsInstalled)
                    continue;

                // Names are trimmed and lowercased; the first observation of each name wins.
                var processName = browser.ProcessName.Trim().ToLowerInvariant();
                if (firstSeen.ContainsKey(processName))
                    continue;

                var hadPersisted = state.FirstSeenBelowUtc.TryGetValue(processName, out var firstBelow);
                if (ExtensionVersionPolicy.IsAtLeastMinimum(browser.Version))
                {
                    // Dropping an upgraded browser is a change only if it had a saved entry.
                    changed |= hadPersisted;
                    continue;
                }

                if (!hadPersisted)
                {
                    // A new entry needs a version the policy reports as below minimum; a version
                    // that is neither at least nor below the minimum is not tracked.
                    if (ExtensionVersionPolicy.IsBelowMinimum(browser.Version) && firstSeen.Count < MaxTrackedBrowsers)
                    {
                        firstSeen[processName] = now;
                        changed = true;
                    }

                    continue;
                }

                if (firstSeen.Count >= MaxTrackedBrowsers)
                    continue;

                // A saved time later than now is clamped to now, so the grace period cannot
                // stretch.
                if (firstBelow > now)
                {
                    firstBelow = now;
                    changed = true;
                }

                firstSeen[processName] = firstBelow;
            }

            // Saved entries missing from the rebuilt map were removed, so the state must be
            // rewritten.
            changed |= state.FirstSeenBelowUtc.Keys.Any(k => !firstSeen.ContainsKey(k));

            var lastShown = state.LastShownUtc;
            if (lastShown.HasValue && lastShown.Value > now)
            {
                lastShown = now;
                changed = true;
            }

            ExtensionUpdateNotice? notice = null;
            // Example: a browser first seen at 10:00 is not eligible at 10:00 the next day, since
            // its age must exceed 24 hours, but is at 10:01; the oldest entry wins, with ties
            // broken by ordinal name.
            if (lastShown is null || now - lastShown.Value >= ShowInterval)
            {
                var eligible = firstSeen
                    .Where(pair => now - pair.Value > BelowMinimumGrace)
                    .OrderBy(pair => pair.Value)
                    .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => pair.Key)
                    .FirstOrDefault();

                if (eligible is not null)
                {
                    notice = new ExtensionUpdateNotice(
                        eligible,
                        ExtensionVersionStatusText.TrayNotice(eligible));
                    lastShown = now;
                    changed = true;
                }
            }

            if (changed)
            {
                _store.Save(new ExtensionUpdateNoticeState(firstSeen, lastShown));
            }

            return notice;
        }
    }
}
