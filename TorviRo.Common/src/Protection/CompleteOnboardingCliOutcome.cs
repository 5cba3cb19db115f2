/*
 * Result of completing onboarding; zero is Deny, so a default value denies.
 */
namespace TorviRo.Common.Protection;

public enum CompleteOnboardingCliOutcome
{
    Deny = 0,
    AlreadyComplete = 1,
    Allow = 2,
}
