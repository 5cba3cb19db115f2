namespace TorviRo.Common.PrivafenId.Mapping;

using System.Collections.Generic;

/// <summary>Result of translating Guard config to a PRIVAFEN <c>restrictions</c> table.</summary>
public sealed record RestrictionMapToRemoteResult(
    IReadOnlyList<PrivafenRestrictionRow> Rows,
    IReadOnlyList<string> Diagnostics);
