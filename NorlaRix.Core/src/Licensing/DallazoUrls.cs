namespace NorlaRix.Core.Licensing;

/// <summary>
/// Website URLs that DallazoCode's own clients open in a browser, all built on
/// <see cref="CloudConfig"/>'s base URL.
/// </summary>
public static class DallazoUrls
{
    /// <summary>Pricing page.</summary>
    public static string Pricing => CloudConfig.BaseUrl + "/code-helper/pricing";

    /// <summary>
    /// Account billing page.
    /// </summary>
    public static string AccountBilling => CloudConfig.BaseUrl + "/account/billing";

    /// <summary>
    /// Update-feed endpoint for the given operating system and architecture.
    /// </summary>
    public static string UpdateFeed(string os, string arch) =>
        $"{CloudConfig.BaseUrl}/api/updates/code_helper?os={os}&arch={arch}";

    /// <summary>
    /// Each property is recomputed on every read, so it follows the current CloudConfig.BaseUrl.
    /// Paths are appended verbatim, so a base ending in "/" yields "//".
    /// </summary>
    public static string Download => CloudConfig.BaseUrl + "/code-helper/download";

    public static string Privacy => CloudConfig.BaseUrl + "/privacy";
}
