/*
 * Loads, saves and clears the device's stored Privafen ID tokens.
 */
namespace TorviRo.Common.PrivafenId;

public interface IAuthTokenStore
{
    PrivafenIdTokens Load();

    void Save(PrivafenIdTokens tokens);

    void Clear();
}
