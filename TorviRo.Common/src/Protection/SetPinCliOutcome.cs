/*
 * Allow or deny result of setting the PIN from the command line.
 */
namespace TorviRo.Common.Protection;

public enum SetPinCliOutcome
{
    Allow = 0,
    Deny = 1
}
