namespace NorlaRix.Core.Updates;

/// <summary>
/// Decides whether a release should be offered as an update, never offering
/// one below the running build or below the highest version seen so far.
/// </summary>
/// <remarks>
/// The watermark is the highest version this installation has ever observed.
/// A strictly lower version is not offered.
/// </remarks>
public static class UpdateGuard
{
    /// <summary>
    /// Whether to offer <paramref name="candidate"/> to a user running
    /// <paramref name="current"/>.
    /// </summary>
    public static bool ShouldOffer(string? candidate, string? current, string? highestSeen = null)
    {
        // An unparseable candidate or running version is never offered.
        if (!TryParse(candidate, out var next))
        {
            return false;
        }
        if (!TryParse(current, out var installed))
        {
            return false;
        }

        // Never "update" to the build already running or to an older one.
        if (next <= installed)
        {
            return false;
        }

        // A missing or unparseable watermark does not block the offer; only a parseable one
        // strictly above the candidate does, so a candidate equal to it is still offered.
        if (TryParse(highestSeen, out var seen) && next < seen)
        {
            // Version-number regression relative to something this machine
            // has already seen.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Record <paramref name="candidate"/> against the highest version this
    /// installation has seen, and return the new watermark. An unparseable
    /// candidate leaves the watermark unchanged.
    /// </summary>
    public static string? Advance(string? highestSeen, string candidate)
    {
        // Example: watermark "1.4.0" with candidate "v1.5.0-beta" becomes "1.5.0"; with candidate
        // "1.3.0" it stays "1.4.0".
        if (!TryParse(candidate, out var next))
        {
            return highestSeen;
        }

        if (!TryParse(highestSeen, out var seen))
        {
            // The stored watermark is the normalised form, so later comparisons need no prefix or
            // suffix stripping.
            return Normalise(candidate)!;
        }

        // Keeps the caller's existing string when it is not exceeded, so an equal version leaves
        // the stored text unchanged.
        return next > seen ? Normalise(candidate)! : highestSeen;
    }

    /// <summary>
    /// Strip a leading <c>v</c>/<c>V</c> and any semver pre-release/build
    /// suffix so callers may compare release tags, plain versions, or
    /// assembly informational versions interchangeably.
    /// </summary>
    private static bool TryParse(string? raw, out Version version)
    {
        // Assigned before parsing so the out parameter is set even when Normalise returns null.
        version = new Version(0, 0);
        var normalised = Normalise(raw);
        if (normalised == null || !Version.TryParse(normalised, out version))
        {
            return false;
        }
        // Missing build/revision components count as zero so "1.2" equals "1.2.0".
        version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        return true;
    }

    /// <summary>
    /// Normalise a raw version string for storage on the watermark: strip
    /// whitespace, a single leading <c>v</c>/<c>V</c>, and any semver
    /// pre-release/build suffix. Returns <c>null</c> when nothing usable is
    /// left so its result can feed straight into
    /// <see cref="Version.TryParse(string, out Version)"/>.
    /// </summary>
    private static string? Normalise(string? raw)
    {
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..];
        }
        // Cuts at the first '-' or '+': "2.1.0-rc.1+abc" becomes "2.1.0", so a pre-release
        // compares equal to its final release.
        var suffix = value.IndexOfAny(['-', '+']);
        if (suffix >= 0)
        {
            value = value[..suffix];
        }
        // Returns null when only "v" or a suffix remained, such as "v" or "-rc".
        return value.Length == 0 ? null : value;
    }
}
