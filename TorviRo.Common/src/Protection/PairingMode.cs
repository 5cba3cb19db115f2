/*
 * Family or fleet pairing; zero is Unknown, so an unset value means unknown.
 */
namespace TorviRo.Common.Protection;

public enum PairingMode
{
    Unknown = 0,
    Family = 1,
    Fleet = 2
}
