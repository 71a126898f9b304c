namespace NorlaRix.Core.Licensing;

/// <summary>
/// A perpetual-fallback license for one specific device: it unlocks the
/// builds of the product released up to its update cut-off.
/// </summary>
/// <param name="UpdatesUntil">
/// The last build date the license covers; null when it covers every build.
/// </param>
public sealed record PerpetualLicense(
    string AccountId,
    string Product,
    string DeviceFingerprint,
    DateTimeOffset IssuedAt,
    DateTimeOffset? UpdatesUntil)
{
    /// <summary>
    /// Whether this license unlocks a binary with the given build date:
    /// unlocked when the build date is unknown or falls on or before <c>UpdatesUntil</c>.
    /// </summary>
    public bool CoversBuild(DateTimeOffset? buildDate) =>
        UpdatesUntil is not { } until ||
        buildDate is not { } built ||
        built <= until;
}
