/*
 * Allow or deny result of authorizing uninstall from the command line.
 */
namespace TorviRo.Common.Protection;

public enum AuthorizeUninstallCliOutcome
{
    Allow = 0,
    Deny = 1,
}
