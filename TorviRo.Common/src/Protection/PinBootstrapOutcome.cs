/*
 * Allow or deny for the PIN bootstrap; zero is Allow.
 */
namespace TorviRo.Common.Protection;

public enum PinBootstrapOutcome
{
    Allow = 0,
    Deny = 1
}
