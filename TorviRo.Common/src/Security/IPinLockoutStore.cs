/*
 * Loads and saves the PIN lockout state as a whole.
 */
namespace TorviRo.Common.Security;

public interface IPinLockoutStore
{
    PinLockoutState LoadPinLockout();

    void SavePinLockout(PinLockoutState state);
}
