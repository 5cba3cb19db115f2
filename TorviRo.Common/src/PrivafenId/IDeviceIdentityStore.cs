/*
 * Hands out the device id through GetOrCreateDeviceId and can clear it.
 */
namespace TorviRo.Common.PrivafenId;

public interface IDeviceIdentityStore
{
    string GetOrCreateDeviceId();

    void Clear();
}
