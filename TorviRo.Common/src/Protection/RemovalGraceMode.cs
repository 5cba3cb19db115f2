/*
 * Removal grace mode, with the same numbers as PairingMode; zero is Unknown.
 */
namespace TorviRo.Common.Protection;

public enum RemovalGraceMode
{
    Unknown = 0,
    Family = 1,
    Fleet = 2
}
