/*
 * Result records of the Privafen ID auth client. Each pairs an outcome with optional values that
 * default to null, such as a minted device code with its secret, URL and expiry.
 */
namespace TorviRo.Common.PrivafenId;

// The results of IPrivafenIdAuthClient, which the Guard service implements.

public sealed record DeviceCodeMintResult(PairingOutcome Outcome, string? Code = null, string? MintSecret = null, string? VerificationUrl = null, DateTimeOffset? ExpiresUtc = null);

public sealed record PairingStatusResult(PairingOutcome Outcome, PairingCodeStatus? Status = null);

public sealed record PrivafenIdAuthResult(PairingOutcome Outcome, PrivafenIdTokens? Tokens = null);

public sealed record PrivafenIdDelegationResult(PrivafenIdDelegationOutcome Outcome, DateTimeOffset? WritesUntilUtc = null);

public sealed record FleetPreviewResult(PairingOutcome Outcome, string? OrgName = null, IReadOnlyList<FleetPersonClaim>? People = null);

/// <summary>
/// A person a fleet code may be claimed for, matching JoinFleetRequest's PersonId and PersonName.
/// </summary>
public sealed record FleetPersonClaim(string PersonId, string PersonName);
