/*
 * Verdict on an uninstall token; zero is Valid, so a default value reads as valid.
 */
namespace TorviRo.Common.Security;

public enum UninstallTokenStatus
{
    Valid = 0,
    Expired = 1,
    Tampered = 2,
    Malformed = 3
}
