
/*
 * Result of fetching the update manifest: unchanged, updated, or rejected for a bad signature or
 * corrupt JSON.
 */
namespace TorviRo.Common.Update;

public enum UpdateManifestFetchStatus
{
    Unchanged = 0,
    Updated = 1,
    RejectedBadSignature = 2,
    RejectedCorruptJson = 3
}
