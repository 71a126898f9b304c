using System.Text.Json.Serialization;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Result of a heartbeat attempt against the licensing service.
/// </summary>
internal sealed record HeartbeatResult(
    HeartbeatOutcome Outcome,
    Tier Tier = Tier.Free,
    string? Reason = null)
{
    /// <summary>The service could not be reached.</summary>
    public static readonly HeartbeatResult Unreachable = new(HeartbeatOutcome.Unreachable);

    /// <summary>The refresh token was rejected.</summary>
    public static HeartbeatResult Rejected(string reason) =>
        new(HeartbeatOutcome.Rejected, Reason: reason);

    /// <summary>A successful heartbeat. Membership status is conveyed via <paramref name="tier"/>.</summary>
    public static HeartbeatResult Ok(Tier tier) => new(HeartbeatOutcome.Success, tier);
}

/// <summary>
/// Response from the token exchange endpoint.
/// </summary>
internal sealed record TokenExchangeResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset? RefreshTokenExpiresAt,
    string AccountId,
    string? AccountEmail,
    Tier Tier,
    string? License = null,
    bool LicenseFieldPresent = false)
{
    /// <summary>
    /// Converts the service response into <see cref="StoredTokens"/>, pairing it with the
    /// locally-computed fingerprint hash.
    /// </summary>
    public StoredTokens ToStoredTokens(string fingerprintHash, string? existingLicense = null)
    {
        // When the response carries a `license` key, its value (even null) replaces the
        // stored blob. When the key is absent, the prior stored value is retained.
        // LicenseFieldPresent tells those two cases apart, since `License == null` is
        // ambiguous between them.
        return new StoredTokens(
            AccessToken: AccessToken,
            RefreshToken: RefreshToken,
            AccessTokenExpiresAt: AccessTokenExpiresAt,
            RefreshTokenExpiresAt: RefreshTokenExpiresAt,
            FingerprintHash: fingerprintHash,
            AccountId: AccountId,
            AccountEmail: AccountEmail,
            Tier: Tier,
            License: LicenseFieldPresent ? License : existingLicense);
    }
}

/// <summary>
/// Response from the membership heartbeat endpoint.
/// </summary>
internal sealed record HeartbeatResponse(Tier Tier);
