/*
 * Contract for the server side of a device's recovery codes. Every call carries an access token,
 * the device record id and a credential. A generated set is uploaded and confirmed under an
 * integer set version, and single codes are reported used by their Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorviRo.Common.Security;

namespace TorviRo.Common.PrivafenId;

public interface IPrivafenIdRecoveryCodesClient
{
    Task<RecoveryCodesStateResult> GetStateAsync(string accessToken, string deviceRecordId, string credential, CancellationToken ct = default);

    Task<RecoveryCodesMutationResult> SetCodesAsync(string accessToken, string deviceRecordId, string credential, int setVersion, IReadOnlyList<GeneratedRecoveryCode> codes, CancellationToken ct = default);

    Task<RecoveryCodesMutationResult> ConfirmAsync(string accessToken, string deviceRecordId, string credential, int setVersion, CancellationToken ct = default);

    Task<RecoveryCodesMutationResult> ReportUsedAsync(string accessToken, string deviceRecordId, string credential, Guid codeId, CancellationToken ct = default);
}
