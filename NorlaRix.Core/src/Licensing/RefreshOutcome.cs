namespace NorlaRix.Core.Licensing;

/// <summary>
/// What the server answered when a token refresh was attempted.
/// Rejected means the stored refresh token is no longer usable and the user must sign in again.
/// Unreachable means nothing was learned and the caller should try again later.
/// </summary>
internal enum RefreshOutcome
{
    /// <summary>
    /// Only Rejected forces a new sign-in; Unreachable keeps the stored token for a later retry.
    /// </summary>
    Success,
    Rejected,
    Unreachable
}
