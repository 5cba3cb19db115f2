/*
 * Allow or deny result of an uninstall authorization check; zero is Allow.
 */
namespace TorviRo.Common.Protection;

public enum UninstallAuthorizationOutcome
{
    Allow = 0,
    Deny = 1
}
