using System.Security.Cryptography;
using System.Text;

namespace TorviRo.Common.Security;

/// <summary>
/// The child-facing "Reference Code", derived client-side from the device record id.
/// No enrolment call, no network, no number to register: any client that knows the device record id computes the same code. SHA-256 (not HMAC — unkeyed,
/// a published id reveals the code) truncated to 40 bits, encoded with the recovery-code alphabet, rendered "KG-XXXX-XXXX".
///
/// This is a read-only lookup aid, not a credential. It is NOT an authenticator.
/// </summary>
public static class DeviceReference
{
    public const string Prefix = "KG-";

    public static string FromDeviceRecordId(string deviceRecordId)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceRecordId);

        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(Encoding.UTF8.GetBytes(deviceRecordId), hash);

        string payload = RecoveryCodeAlphabet.Encode(hash[..RecoveryCodeAlphabet.EncodedByteCount]);

        return $"{Prefix}{payload.AsSpan(0, 4)}-{payload.AsSpan(4)}";
    }
}
