/*
 * Scope of a PIN session, full or recovery; zero is Full.
 */
namespace TorviRo.Common.Security;

public enum PinSessionScope
{
    Full = 0,
    Recovery = 1
}
