/*
 * Immutable record pairing a GuardConfig with a read-only list of diagnostic strings.
 */
namespace TorviRo.Common.PrivafenId.Mapping;

public sealed record RestrictionMapResult(
    TorviRo.Common.Configuration.GuardConfig Config,
    System.Collections.Generic.IReadOnlyList<string> Diagnostics);
