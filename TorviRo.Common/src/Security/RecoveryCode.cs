/*
 * Holds one device's recovery codes as records that System.Text.Json reads and writes under fixed
 * property names, each entry keeping a salt, round count and hash. The derived counts are
 * JsonIgnore, so they are recomputed from Codes on each access.
 */
using System.Text.Json.Serialization;

namespace TorviRo.Common.Security;

public sealed record RecoveryCodeDocument
{
    [JsonPropertyName("deviceRef")]
    public required string DeviceRef { get; init; }

    [JsonPropertyName("shownSetVersion")]
    public int ShownSetVersion { get; init; }

    [JsonPropertyName("pendingSetVersion")]
    public int? PendingSetVersion { get; init; }

    [JsonPropertyName("generatedAtUtc")]
    public DateTimeOffset? GeneratedAtUtc { get; init; }

    [JsonPropertyName("confirmedAtUtc")]
    public DateTimeOffset? ConfirmedAtUtc { get; init; }

    [JsonPropertyName("codes")]
    public IReadOnlyList<RecoveryCodeEntry> Codes { get; init; } = Array.Empty<RecoveryCodeEntry>();

    [JsonIgnore]
    public IEnumerable<RecoveryCodeEntry> UnusedCodes => Codes.Where(c => c.UsedAtUtc == null);

    [JsonIgnore]
    public int UnusedActiveCount => Codes.Count(c => c.State == RecoveryCodeState.Active && c.UsedAtUtc == null);
}

public sealed record RecoveryCodeEntry
{
    [JsonPropertyName("id")]
    public required Guid Id { get; init; }

    [JsonPropertyName("salt")]
    public required byte[] Salt { get; init; }

    [JsonPropertyName("rounds")]
    public required int Rounds { get; init; }

    [JsonPropertyName("hash")]
    public required byte[] Hash { get; init; }

    [JsonPropertyName("state")]
    public required RecoveryCodeState State { get; init; }

    [JsonPropertyName("usedAtUtc")]
    public DateTimeOffset? UsedAtUtc { get; init; }

    /// <summary>
    /// Carries over only the hashing fields; Id, State and UsedAtUtc are dropped.
    /// </summary>
    public RecoveryCodeHash ToHash() => new()
    {
        Salt = Salt,
        Rounds = Rounds,
        Hash = Hash,
    };
}
