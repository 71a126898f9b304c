using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using NorlaRix.Core.Models;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// Real client for the <c>dallazo-cloud</c> auth endpoints (AIH-487): PKCE code
/// exchange, refresh/revoke, and the heartbeat (AIH-488). Each request carries the
/// device fingerprint, so the token's <c>fingerprint_hash</c> claim is bound to this
/// device. Requests are anonymous — the refresh token travels in the body, never in an
/// <c>Authorization</c> header. A dedicated short-timeout client is used and network
/// failures are swallowed: there is no stored credential to corrupt on failure, and the
/// caller reports "not signed in" / keeps its current session.
/// </summary>
internal sealed class HttpAuthApiClient : IAuthApiClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly ILogger<HttpAuthApiClient> _logger;
    private readonly bool _ownsClient;

    public HttpAuthApiClient(ILogger<HttpAuthApiClient> logger)
        : this(CreateDefaultHttpClient(), logger, ownsClient: true)
    {
    }

    internal HttpAuthApiClient(HttpClient http, ILogger<HttpAuthApiClient> logger, bool ownsClient = false)
    {
        // The injected client may be shared, so it is disposed only when ownsClient is true.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _ownsClient = ownsClient;
    }

    // Long enough for a cold (serverless) cloud start — the exchange and refresh paths
    // have no immediate user feedback, so a real answer beats an early timeout — but
    // bounded so a hung socket can't stall the startup refresh indefinitely.
    private static HttpClient CreateDefaultHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // ParseAdd throws on a malformed product token, so this value must stay valid header
        // syntax or construction fails.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Dallazo-Desktop/1.0");
        return client;
    }

    public async Task<TokenExchangeResponse?> ExchangeCodeAsync(
        string code,
        string codeVerifier,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        // Any failure, including a non-success status, surfaces as null with no error code.
        // Callers cannot tell a refused code from a network fault.
        var payload = new { code, codeVerifier, fingerprint };
        var json = await PostJsonAsync("/oauth/token", payload, cancellationToken).ConfigureAwait(false);
        return json is null ? null : ParseTokenResponse(json);
    }

    public async Task<RefreshResult> RefreshAsync(
        string refreshToken,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var payload = new { refreshToken, fingerprint };
            using var content = JsonContent.Create(payload);
            using var response = await _http
                .PostAsync(CloudConfig.BaseUrl + "/oauth/refresh", content, cancellationToken)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var json = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
                // A 200 whose body isn't JSON, or lacks required token fields, becomes Unreachable
                // rather than Rejected. The caller then keeps the existing session.
                if (json is null)
                {
                    // A refused body is a verdict; garbage from a 200 is not — never logs out.
                    return RefreshResult.Unreachable;
                }

                var success = ParseTokenResponse(json);
                return success is null ? RefreshResult.Unreachable : RefreshResult.OfSuccess(success);
            }

            var error = await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
            // Only codes in TerminalRefreshErrors end the session. Any other 4xx or 5xx code falls
            // through to Unreachable.
            if (error is not null && Array.IndexOf(TerminalRefreshErrors, error) >= 0)
            {
                _logger.LogDebug("Refresh refused: {Error} ({Status})", error, (int)response.StatusCode);
                return RefreshResult.OfRejected(error);
            }

            // No verdict (no error code / unparseable body / unknown code): a proxy
            // error page, upstream failure, or a 5xx with a JSON body. Treat it as
            // transient so a deploy blip or gateway hiccup never signs the user out.
            _logger.LogDebug(
                "Refresh returned {Status} with no verdict ({Error}); treating as unreachable",
                (int)response.StatusCode,
                error ?? "no error code");
            return RefreshResult.Unreachable;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch below, so a cancelled refresh
            // propagates instead of being reported as Unreachable.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Refresh request failed transport-level");
            return RefreshResult.Unreachable;
        }
    }

    public async Task RevokeAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        try
        {
            // Revoke sends no fingerprint, unlike the other calls; only the refresh token goes in
            // the body.
            var payload = new { refreshToken };
            using var content = JsonContent.Create(payload);
            using var response = await _http
                .PostAsync(CloudConfig.BaseUrl + "/oauth/revoke", content, cancellationToken)
                .ConfigureAwait(false);
            // Best-effort server-side cleanup; the local sign-out already happened.
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Token revoke request failed");
        }
    }

    public async Task<HeartbeatResult> HeartbeatAsync(
        string accessToken,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var payload = new { fingerprint };
            using var content = JsonContent.Create(payload);
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudConfig.BaseUrl + "/api/heartbeat")
            {
                Content = content,
            };
            // The heartbeat is the only request here that sends an Authorization header, and it
            // carries the access token, not the refresh token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
                _logger.LogDebug(
                    "Heartbeat returned {Status} ({Error})",
                    (int)response.StatusCode,
                    error ?? "no error code");
                // A non-success status signs out only on a terminal code. An empty or unknown
                // body, even on 401 or 403, stays within grace.
                return error is not null && Array.IndexOf(TerminalErrors, error) >= 0
                    ? HeartbeatResult.Rejected(error)
                    : HeartbeatResult.Unreachable;
            }

            var json = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            if (json is null)
            {
                return HeartbeatResult.Unreachable;
            }

            // A missing or unrecognised tier reads as Free. A 200 with a valid JSON body always
            // yields Ok, even when the tier field is absent.
            return HeartbeatResult.Ok(ParseTier(json["tier"]?.GetValue<string>()));
        }
        catch (Exception ex)
        {
            // Transport failures (proxy/auth-gateway error pages, DNS, timeouts) are a
            // verdict-less lapse, indistinguishable from offline — grace applies (AIH-488).
            _logger.LogDebug(ex, "Heartbeat request failed");
            return HeartbeatResult.Unreachable;
        }
    }

    // Device-bound validation failures — the server tore the session down and is
    // NEVER re-validated anywhere (dallazo-cloud: `rejectIfFingerprintMismatch`). A
    // 401/403 whose body carries any other code must NOT end a session.
    private static readonly string[] TerminalErrors = { "device_revoked", "account_suspended" };

    // Same terminal verdicts for the refresh grant path: account checks can run
    // before refresh-token validation, so those two take precedence — and a 401/403
    // whose code is neither terminal nor token_expired is treated as transient
    // rather than fatal. `invalid_grant` is only reachable AFTER the account check,
    // so it is safe as a verdict for a known, active account (AIH-487).
    private static readonly string[] TerminalRefreshErrors =
        { "device_revoked", "account_suspended", "invalid_grant" };

    private async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var json = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
            // GetValue<string> throws when "error" isn't a JSON string, for example a number; the
            // catch maps that to null, meaning "no verdict".
            return json?["error"]?.GetValue<string>();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read heartbeat error code");
            return null;
        }
    }

    private async Task<JsonNode?> PostJsonAsync(string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var content = JsonContent.Create(body);
            using var response = await _http.PostAsync(CloudConfig.BaseUrl + path, content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("POST {Path} returned {Status}", path, (int)response.StatusCode);
                return null;
            }

            return await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "POST {Path} failed", path);
            return null;
        }
    }

    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // ParseAsync reads the whole stream and fails on an empty or malformed body. The bare
            // catch turns every failure, cancellation included, into null.
            return await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static TokenExchangeResponse? ParseTokenResponse(JsonNode node)
    {
        try
        {
            var accessToken = node["access_token"]?.GetValue<string>();
            var refreshToken = node["refresh_token"]?.GetValue<string>();
            // Both tokens must be non-empty, otherwise the whole response is rejected as null.
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            {
                return null;
            }

            // Timestamps are ISO-8601 UTC. A missing or unparsable access expiry
            // invalidates the whole exchange — never store a session whose local
            // expiry was silently zeroed (it would refresh on every startup and
            // tick). The refresh expiry is optional: it only schedules refresh
            // sooner, and absent/garbage yields null → waits for a 401.
            var accessExpires = node["access_token_expires_at"]?.GetValue<string>();
            if (string.IsNullOrEmpty(accessExpires)
                || !DateTimeOffset.TryParse(accessExpires, out var accessTokenExpiresAtUtc))
            {
                return null;
            }

            DateTimeOffset? refreshTokenExpiresAtUtc = null;
            var refreshExpires = node["refresh_token_expires_at"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(refreshExpires)
                && DateTimeOffset.TryParse(refreshExpires, out var parsedRefreshExpiry))
            {
                refreshTokenExpiresAtUtc = parsedRefreshExpiry;
            }

            // A missing account id or email becomes an empty string rather than failing the
            // exchange.
            var accountId = node["account_id"]?.GetValue<string>() ?? string.Empty;
            var email = node["account_email"]?.GetValue<string>() ?? string.Empty;
            var tier = ParseTier(node["tier"]?.GetValue<string>());

            // Whether the response carries a `license` key at all is reported
            // separately from its value, so a response that explicitly omits the key
            // can be told apart from one that carries it.
            var hasLicenseKey = node is JsonObject obj && obj.ContainsKey("license");
            // An explicit JSON null yields licenseKey null with hasLicenseKey true. That lets the
            // caller separate "cleared" from "not reported".
            var licenseKey = node["license"]?.GetValue<string>();

            return new TokenExchangeResponse(
                accessToken,
                refreshToken,
                accessTokenExpiresAtUtc,
                refreshTokenExpiresAtUtc,
                accountId,
                email,
                tier,
                licenseKey,
                hasLicenseKey);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only a case-insensitive "pro" maps to Pro; null, empty or any other value is Free.
    /// </summary>
    private static Tier ParseTier(string? value) =>
        string.Equals(value, "pro", StringComparison.OrdinalIgnoreCase)
            ? Tier.Pro
            : Tier.Free;

    public void Dispose()
    {
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }
}
