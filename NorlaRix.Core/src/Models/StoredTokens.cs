namespace NorlaRix.Core.Models;

/// <summary>
/// Immutable record that represents the "signed in" state of the app.
/// </summary>
/// <param name="AccessToken">Short-lived Bearer JWT.</param>
/// <param name="RefreshToken">Long-lived opaque token.</param>
/// <param name="AccessTokenExpiresAt">UTC expiry of the access token.</param>
/// <param name="RefreshTokenExpiresAt">UTC expiry of the refresh token, or <c>null</c>.</param>
/// <param name="FingerprintHash">SHA-256 hex of the machine fingerprint - enables per-machine audit.</param>
/// <param name="AccountId">Server-side account identifier (opaque to the client).</param>
/// <param name="AccountEmail">Email address on the account - displayed in the UI.</param>
/// <param name="Tier">Current subscription tier.</param>
/// <param name="LastValidatedAt">Last time a server validation succeeded, or null if never cached.</param>
/// <param name="License">
/// For Pro accounts this holds the raw license blob.
/// Null until the account has entered a key at least once.
/// </param>
public sealed record StoredTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset? RefreshTokenExpiresAt,
    string FingerprintHash,
    string AccountId,
    string AccountEmail,
    Tier Tier,
    DateTimeOffset? LastValidatedAt = null,
    string? License = null);
