using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviRo.Common.Configuration;

namespace TorviRo.Common.Security;

/// <summary>
/// The recovery codes as read: where the file stood, and what it carried.
///
/// A status alongside the payload, because an absent file and an unreadable or tampered one are
/// different situations and must not be collapsed into "no codes".
/// </summary>
public sealed record RecoveryCodeLoadResult(
    RecoveryCodeLoadStatus Status,
    RecoveryCodeDocument? Document);

/// <summary>
/// Reads and writes the machine's recovery codes — a signed file under <c>%ProgramData%</c>.
///
/// Everything is serialised behind one lock and committed by write-to-temp-then-rename, so a crash
/// mid-write leaves the previous file intact rather than a torn one. The signature is over the whole
/// document, so editing a single code — putting a new one in, or clearing <c>UsedAtUtc</c> to let an
/// old one back — invalidates all of them.
/// </summary>
public sealed class RecoveryCodeStore : IRecoveryCodeStore
{
    /// <summary>How many codes one parent set holds.</summary>
    public const int MaxCodesPerSet = 5;

    private static readonly JsonSerializerOptions SerializerOptions = new();

    private readonly string _filePath;
    private readonly IConfigSigner _signer;
    private readonly object _lock = new();

    public RecoveryCodeStore(string filePath, IConfigSigner signer)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _signer = signer ?? throw new ArgumentNullException(nameof(signer));
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuariDor",
        "recovery_codes.dat");

    public RecoveryCodeLoadResult Load()
    {
        lock (_lock)
        {
            return LoadUnlocked();
        }
    }

    /// <summary>
    /// Replaces whatever is pending with a freshly minted set. The codes already shown stay behind
    /// it — a regeneration never locks a parent out until they've been confirmed again.
    /// </summary>
    public void SavePendingSet(
        string deviceRef,
        int pendingSetVersion,
        IReadOnlyList<HashedRecoveryCode> codes,
        DateTimeOffset generatedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceRef);
        ArgumentNullException.ThrowIfNull(codes);

        if (codes.Count > MaxCodesPerSet || codes.Count == 0)
        {
            throw new ArgumentException(
                $"A set has 1 to {MaxCodesPerSet} codes, got {codes.Count}.",
                nameof(codes));
        }

        lock (_lock)
        {
            var loaded = LoadUnlocked();

            // A file under another device is not ours to extend; a fresh document replaces it.
            var document = loaded.Document is not null
                && string.Equals(loaded.Document.DeviceRef, deviceRef, StringComparison.Ordinal)
                ? loaded.Document
                : new RecoveryCodeDocument { DeviceRef = deviceRef };

            if (pendingSetVersion <= document.ShownSetVersion)
            {
                // The stamp has to climb. A new set reusing the shown set's version would promote a
                // code that was never shown — which is the whole thing the version stamp guards against.
                throw new ArgumentOutOfRangeException(
                    nameof(pendingSetVersion),
                    pendingSetVersion,
                    $"A new set's version must be above the shown set's ({document.ShownSetVersion}).");
            }

            // Drop whatever was still pending — generating again before confirming means the codes on
            // screen now are the only ones that will ever work.
            var active = document.Codes.Where(c => c.State == RecoveryCodeState.Active).ToList();

            var activeIds = new HashSet<Guid>(active.Select(c => c.Id));

            var pending = new List<RecoveryCodeEntry>(codes.Count);
            foreach (var code in codes)
            {
                ArgumentNullException.ThrowIfNull(code);
                if (!activeIds.Add(code.Id))
                {
                    throw new ArgumentException($"Code id {code.Id} appears twice.", nameof(codes));
                }

                pending.Add(new RecoveryCodeEntry
                {
                    Id = code.Id,
                    Salt = code.Hash.Salt,
                    Rounds = code.Hash.Rounds,
                    Hash = code.Hash.Hash,
                    State = RecoveryCodeState.Pending,
                });
            }

            var updated = document with
            {
                PendingSetVersion = pendingSetVersion,
                GeneratedAtUtc = generatedAtUtc,
                Codes = [.. active, .. pending],
            };

            WriteUnlocked(updated);
        }
    }

    /// <summary>
    /// Called once a parent has typed a pending code back in: the pending set becomes active and the
    /// version it was shown under becomes the one to beat.
    ///
    /// A no-op when that set is not pending anymore: it answers <c>true</c> only if that set was
    /// already promoted, so a late confirmation of a since-regenerated set is harmless.
    /// </summary>
    public bool PromotePending(int setVersion, DateTimeOffset confirmedAtUtc)
    {
        lock (_lock)
        {
            var document = LoadUnlocked().Document;
            if (document is null)
            {
                return false;
            }

            // Only the set actually on screen can be confirmed — and only once.
            if (document.PendingSetVersion != setVersion)
            {
                return document.PendingSetVersion is null && document.ShownSetVersion == setVersion;
            }

            var updated = document with
            {
                ShownSetVersion = setVersion,
                PendingSetVersion = null,
                ConfirmedAtUtc = confirmedAtUtc,
                Codes = document.Codes
                    .Where(c => c.State == RecoveryCodeState.Pending)
                    .Select(c => c with { State = RecoveryCodeState.Active })
                    .ToList(),
            };

            WriteUnlocked(updated);
            return true;
        }
    }

    /// <summary>
    /// Burns a code in place. Returns <c>false</c> when there was nothing to burn — already
    /// used, unknown, or carrying a signature that no longer matches.
    /// </summary>
    public bool TryMarkUsed(Guid codeId, DateTimeOffset usedAtUtc)
    {
        lock (_lock)
        {
            var document = LoadUnlocked().Document;
            if (document is null)
            {
                return false;
            }

            var entry = document.Codes.FirstOrDefault(c => c.Id == codeId);
            if (entry is null || entry.UsedAtUtc is not null)
            {
                return false;
            }

            WriteUnlocked(document with
            {
                Codes = document.Codes.Select(c => c.Id == codeId ? c with { UsedAtUtc = usedAtUtc } : c).ToList(),
            });
            return true;
        }
    }

    public void Delete()
    {
        lock (_lock)
        {
            DeleteAt(_filePath);
        }
    }

    /// <summary>The file and any temp left from an interrupted write.</summary>
    public static void DeleteAt(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        foreach (var candidate in new[] { filePath, TempPathFor(filePath) })
        {
            if (File.Exists(candidate))
            {
                File.Delete(candidate);
            }
        }
    }

    private string TempPath => TempPathFor(_filePath);

    private static string TempPathFor(string filePath) => filePath + ".tmp";

    // -- disk ---------------------------------------------------------------

    private RecoveryCodeLoadResult LoadUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return new RecoveryCodeLoadResult(RecoveryCodeLoadStatus.Missing, null);
        }

        try
        {
            var json = File.ReadAllText(_filePath, Encoding.UTF8);
            var envelope = JsonSerializer.Deserialize<RecoveryCodeEnvelope>(json, SerializerOptions);
            if (envelope is null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            {
                return Invalid;
            }

            var payloadBytes = Convert.FromBase64String(envelope.Payload);
            var signatureBytes = Convert.FromBase64String(envelope.Signature);
            if (!_signer.Validate(payloadBytes, signatureBytes))
            {
                // A stamp byte or a code edited by hand — reset rather than trust it.
                return Invalid;
            }

            var document = JsonSerializer.Deserialize<RecoveryCodeDocument>(payloadBytes, SerializerOptions);
            if (document is null || document.Codes.Any(c => c is null || !Enum.IsDefined(c.State)))
            {
                return Invalid;
            }

            return new RecoveryCodeLoadResult(RecoveryCodeLoadStatus.Loaded, document);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return Invalid;
        }
    }

    private static RecoveryCodeLoadResult Invalid =>
        new(RecoveryCodeLoadStatus.Invalid, null);

    private void WriteUnlocked(RecoveryCodeDocument document)
    {
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(document, SerializerOptions);
        var envelope = new RecoveryCodeEnvelope
        {
            Payload = Convert.ToBase64String(payloadBytes),
            Signature = Convert.ToBase64String(_signer.Sign(payloadBytes)),
        };

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using (var stream = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, envelope, SerializerOptions);
            stream.Flush(flushToDisk: true);
        }

        File.Move(TempPath, _filePath, overwrite: true);
    }

    private sealed record RecoveryCodeEnvelope
    {
        public string Payload { get; init; } = string.Empty;
        public string Signature { get; init; } = string.Empty;
    }
}
