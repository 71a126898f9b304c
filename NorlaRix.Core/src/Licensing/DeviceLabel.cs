using System.Runtime.InteropServices;

namespace NorlaRix.Core.Licensing;

/// <summary>
/// A human name for this device, derived locally — nothing is sent for the label that was not already
/// sent for the fingerprint.
///
/// <para>
/// Two deliberate properties: it is never the OS hostname, and its structure is stable across a
/// same-OS reinstall. The label is how an operator tells two seats apart, and two customers in one
/// organisation will both name their laptop "MacBook Pro".
/// </para>
/// </summary>
public static class DeviceLabel
{
    /// <param name="fingerprintHash">The client→server fingerprint, so the label comes from the same identity.</param>
    public static string Build(string? fingerprintHash)
    {
        // A null or empty hash gives the generic label with no suffix.
        if (string.IsNullOrEmpty(fingerprintHash)) return "Dallazo device";

        const string label = "#";
        var hash = fingerprintHash!;
        // The suffix is the last six characters, uppercased, so a hash ending "a1b2c3" gives
        // "#A1B2C3".
        var suffix = label + hash[^6..].ToUpperInvariant();

        try
        {
            var os = DescribePlatform();
            var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            var cores = $"{Environment.ProcessorCount} core" + (Environment.ProcessorCount == 1 ? "" : "s");

            var built = $"{os} · {arch} · {cores} · {suffix}";
            // Labels are capped at 64 characters, and the suffix is the first thing cut.
            return built.Length <= 64 ? built : built[..64];
        }
        catch
        {
            // The suffix is kept even on failure, so seats stay distinguishable.
            return "Dallazo device · " + suffix;
        }
    }

    /// <remarks>
    /// OSDescription is deliberately avoided: on Windows it carries the build number, which a same-OS
    /// reinstall can move. Major.Minor changes only across an upgrade.
    /// </remarks>
    private static string DescribePlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var version = Environment.OSVersion.Version;
            // Windows 11 still reports Major 10, so build 22000 or later is what separates it from
            // Windows 10.
            if (version.Major == 10 && version.Build >= 22000) return "Windows 11";
            if (version.Major == 10) return "Windows 10";
            return $"Windows {version.Major}";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var version = Environment.OSVersion.Version;
            return $"macOS {version.Major}.{version.Minor}";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var version = Environment.OSVersion.Version;
            return $"Linux {version.Major}.{version.Minor}";
        }

        return "Dallazo device";
    }
}
