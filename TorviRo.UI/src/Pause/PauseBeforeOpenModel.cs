using System.IO;
using TorviRo.Common.Configuration;
using TorviRo.Common.WebsiteBlocking;

namespace TorviRo.UI.Pause;

/// <summary>One pauseTargets.json entry as a list row, with the managedness flag rendered
/// as a sibling property.</summary>
public sealed class PauseEntryRow
{
    /// <summary>
    /// Shown through ManagedText on managed rows only.
    /// </summary>
    public const string ManagedLabel = "Managed by your organization";

    public PauseEntryRow(PauseEntry entry) => Entry = entry;

    public PauseEntry Entry { get; }

    public string Key => Entry.Key;
    public bool IsManaged => Entry.Managed;
    public bool CanEdit => !Entry.Managed;

    /// <summary>
    /// Human-readable label: the entry's display name, or its target when no display
    /// name is set.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Entry.DisplayName) ? Entry.Target : Entry.DisplayName;

    /// <summary>
    /// For example, DisplayName "YouTube" with target "youtube.com" gives "Website - youtube.com".
    /// With no display name, the title is the target, so this gives just "Website".
    /// </summary>
    public string Subtitle =>
        // Show the raw matcher only when it differs from the friendly label.
        string.Equals(Title, Entry.Target, StringComparison.OrdinalIgnoreCase)
            ? (Entry.Kind == PauseTargetKind.Website ? "Website" : "App")
            : $"{(Entry.Kind == PauseTargetKind.Website ? "Website" : "App")} - {Entry.Target}";

    public string LimitText => Entry.DailyOpenLimit is { } limit
        ? $"{limit} opens a day"
        : "No daily limit";

    public string ManagedText => IsManaged ? ManagedLabel : string.Empty;

    /// <summary>Replaces the ':' of the `kind:target` key with '_' for automation IDs.</summary>
    public string AutomationKey => Entry.Key.Replace(':', '_');
}

/// <summary>Pure pauseTargets.json editing logic behind the Pause tab/popup — kept
/// WPF-free so it's unit-testable without a window or a dispatcher.</summary>
public static class PauseBeforeOpenModel
{
    /// <summary>
    /// Managed entries sort first, since descending puts true above false. After that, rows sort by
    /// target, ignoring case.
    /// </summary>
    public static IReadOnlyList<PauseEntryRow> Rows(MindfulPauseSettings settings, PauseTargetKind kind) =>
        settings.Entries
            .Where(e => e.Kind == kind)
            .OrderByDescending(e => e.Managed).ThenBy(e => e.Target, StringComparer.OrdinalIgnoreCase)
            .Select(e => new PauseEntryRow(e))
            .ToList();

    /// <summary>
    /// Normalizes and validates user-typed input. Returns `(normalizedTarget, null)` on
    /// success or `(null, errorMessage)` on failure.
    /// </summary>
    public static (string? Target, string? Error) ValidateTarget(
        PauseTargetKind kind,
        string? input)
    {
        // Null input is treated as empty.
        var trimmed = (input ?? string.Empty).Trim();

        if (kind == PauseTargetKind.Website)
        {
            var result = DomainValidator.Validate(trimmed);
            // This fallback message is used when the validator rejects the input without giving a
            // message.
            return result.IsValid ? (result.NormalizedDomain, null) : (null, result.ErrorMessage ?? "Enter a domain like youtube.com.");
        }

        // Apps are entered as the bare executable file name.
        if (trimmed.Length == 0)
            return (null, "Enter the app's .exe file name.");
        // Both separator styles are rejected, so "C:\Apps\telegram.exe" is refused before the
        // extension check.
        if (trimmed.IndexOfAny(['\\', '/']) >= 0)
            return (null, "Enter just the file name (e.g. telegram.exe), not a full path.");
        if (!trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return (null, "App name must end with .exe (e.g. telegram.exe).");
        // This catches remaining invalid file-name characters such as '*' or '?'.
        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return (null, "That's not a valid file name.");

        // The name is returned with its typed casing; "Telegram.EXE" stays as it is.
        return (trimmed, null);
    }

    /// <summary>
    /// Parses the per-entry daily-open-limit input: blank means "no limit", otherwise a
    /// whole number from 1 to 999. Returns `(null, errorMessage)` when the input is
    /// non-empty but out of range or not a whole number; otherwise `(parsedLimit, null)`.
    /// </summary>
    public static (int? Limit, string? Error) ParseLimit(string? input)
    {
        var trimmed = (input ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return (null, null);

        // TryParse rejects decimals like "2.5" and values beyond int. The bounds are inclusive, so
        // "0" and "1000" fail while "1" and "999" pass.
        if (!int.TryParse(trimmed, out var parsed) || parsed < 1 || parsed > 999)
            return (null, "Daily limit must be a whole number from 1 to 999, or blank for no limit.");

        return (parsed, null);
    }

    /// <summary>
    /// Every method returns a new settings record via `with`, and the input is left unchanged. On
    /// error, the original settings come back together with the message. Duplicates are matched by
    /// Key with exact, case-sensitive equality.
    /// </summary>
    public static (MindfulPauseSettings Updated, string? Error) Add(MindfulPauseSettings settings, PauseEntry entry)
    {
        if (settings.Entries.Any(e => e.Key == entry.Key))
        {
            // The wording depends on whether the clashing entry is managed.
            var exists = settings.Entries.First(e => e.Key == entry.Key);
            return exists.Managed
                ? (settings, "Your organization already manages a pause for that.")
                : (settings, "That one is already on the list.");
        }

        // Entries added here are always stored as not managed.
        return (settings with { Entries = [.. settings.Entries, entry with { Managed = false }] }, null);
    }

    /// <summary>
    /// Managed entries can't be edited. Renaming onto another existing key is refused, and the
    /// edited entry keeps its position in the list.
    /// </summary>
    public static (MindfulPauseSettings Updated, string? Error) Replace(
        MindfulPauseSettings settings,
        string oldKey,
        PauseEntry entry)
    {
        var existing = settings.Entries.FirstOrDefault(e => e.Key == oldKey);
        if (existing is null)
            return (settings, "That entry no longer exists.");
        if (existing.Managed)
            return (settings, "Managed by your organization.");

        // When the key is unchanged, the clash test is skipped, so changing only the name or limit
        // succeeds.
        if (entry.Key != oldKey && settings.Entries.Any(e => e.Key == entry.Key))
            return (settings, "That one is already on the list.");

        return (settings with
        {
            Entries = [.. settings.Entries.Select(e => e.Key == oldKey ? entry with { Managed = false } : e)]
        }, null);
    }

    public static (MindfulPauseSettings Updated, string? Error) Remove(MindfulPauseSettings settings, string key)
    {
        var existing = settings.Entries.FirstOrDefault(e => e.Key == key);
        // Removing a key that isn't present is a successful no-op, so a repeated removal returns
        // no error.
        if (existing is null)
            return (settings, null);

        if (existing.Managed)
            return (settings, "Managed by your organization.");

        return (settings with { Entries = [.. settings.Entries.Where(e => e.Key != key)] }, null);
    }

    /// <summary>Sets the countdown duration (3–120 s) unless the duration is managed
    /// by the organization.</summary>
    public static (MindfulPauseSettings Updated, string? Error) WithDuration(MindfulPauseSettings settings, int seconds)
    {
        // A duration set by the organization blocks any change, even to the same value.
        if (settings.ManagedDurationSeconds is not null)
            return (settings, "Managed by your organization.");
        // The bounds are inclusive: 3 and 120 are accepted.
        if (seconds is < 3 or > 120)
            return (settings, "Pick between 3 and 120 seconds.");
        return (settings with { DurationSeconds = seconds }, null);
    }
}
