namespace NorlaRix.Core.Licensing;

/// <summary>
/// Talks to the Dallazo backend over an anonymous HTTPS call.
/// Implementations must never throw to the caller; every failure is reported by a result type.
/// </summary>
internal interface IAuthApiClient
{
    /// <summary>
    /// Each call sends the machine fingerprint so the server can tie tokens to this machine.
    /// </summary>
    Task<TokenExchangeResponse> ExchangeCodeAsync(string code, string codeVerifier, string fingerprint, CancellationToken cancellationToken = default);
    Task<RefreshResult> RefreshAsync(string refreshToken, string fingerprint, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no result; revoking is best-effort and a failure is not reported.
    /// </summary>
    Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default);
    Task<HeartbeatResult> HeartbeatAsync(string accessToken, string fingerprint, CancellationToken cancellationToken = default);
}
