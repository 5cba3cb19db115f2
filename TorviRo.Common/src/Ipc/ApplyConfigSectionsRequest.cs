using System.Collections.Generic;
using System.Text.Json;
using TorviRo.Common.Configuration;

namespace TorviRo.Common.Ipc;

/// <summary>
/// Request to apply configuration changes by section.
/// </summary>
public sealed record ApplyConfigSectionsRequest
{
    /// <summary>Gets the revision from which the config is being updated.</summary>
    public required long BaseRevision { get; init; }

    /// <summary>Gets the new config sections to apply.</summary>
    public required Dictionary<string, JsonElement> Sections { get; init; }
}
