/*
 * Contract for stored recovery codes. A hashed set is saved as pending under a version with its
 * device reference and time, and later promoted by that version. Single codes are marked used by
 * id, and promotion and marking each report a bool.
 */
using System;
using System.Collections.Generic;

namespace TorviRo.Common.Security;

public interface IRecoveryCodeStore
{
    RecoveryCodeLoadResult Load();

    void SavePendingSet(string deviceRef, int pendingSetVersion, IReadOnlyList<HashedRecoveryCode> codes, DateTimeOffset generatedAtUtc);

    bool PromotePending(int setVersion, DateTimeOffset confirmedAtUtc);

    bool TryMarkUsed(Guid codeId, DateTimeOffset usedAtUtc);

    void Delete();
}
