/*
 * Whether uninstall authorization is locked out; zero means not locked out.
 */
namespace TorviRo.Common.Protection;

public enum AuthorizeUninstallLockoutOutcome
{
    NotLockedOut = 0,
    LockedOut = 1,
}
