namespace NorlaRix.Core.Licensing;

/// <summary>
/// Where the account, licence, pricing, feedback and update services live. A setting, read from
/// <c>DALLAZO_CLOUD_URL</c>; without it, a loopback port where nothing listens, so every cloud call
/// is unreachable and the callers fall back to the Free plan and no prices.
/// </summary>
public static class CloudConfig
{
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("DALLAZO_CLOUD_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "http://127.0.0.1:1";
}
