/*
 * Builds a SystemInfo describing the OS, CPU architecture and .NET runtime. It reads the OS name
 * and version from /etc/os-release when it can, and falls back to values reported by the runtime
 * otherwise.
 */
using System.Runtime.InteropServices;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Linux.Environment;

public sealed class LinuxSystemInfoProvider : ISystemInfoProvider
{
    public SystemInfo Get()
    {
        var (osName, osVersion) = ReadOsRelease();

        // A null name becomes "Linux", and a null version becomes the numeric
        // Environment.OSVersion.
        return new SystemInfo(
            OsName: osName ?? "Linux",
            OsVersion: osVersion ?? System.Environment.OSVersion.Version.ToString(),
            Architecture: RuntimeInformation.OSArchitecture.ToString(),
            RuntimeVersion: RuntimeInformation.FrameworkDescription.Trim());
    }

    // Reads PRETTY_NAME / NAME / VERSION from /etc/os-release.
    private static (string? OsName, string? OsVersion) ReadOsRelease()
    {
        try
        {
            if (!File.Exists("/etc/os-release")) return (null, null);

            string? pretty = null, name = null, version = null;
            foreach (var line in File.ReadAllLines("/etc/os-release"))
            {
                // Prefixes are matched ordinally, and a later duplicate key overwrites an earlier
                // one.
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    pretty = Unquote(line["PRETTY_NAME=".Length..]);
                else if (line.StartsWith("NAME=", StringComparison.Ordinal))
                    name = Unquote(line["NAME=".Length..]);
                else if (line.StartsWith("VERSION=", StringComparison.Ordinal))
                    version = Unquote(line["VERSION=".Length..]);
            }

            // When PRETTY_NAME exists it becomes the name and the version is returned as null, so
            // Get supplies the runtime version. Without it, NAME="Foo" and VERSION="2" give
            // ("Foo", "2").
            return (pretty ?? name, pretty is null ? version : null);
        }
        catch
        {
            // Any read failure yields (null, null), which sends both values to Get's fallbacks.
            return (null, null);
        }
    }

    /// <summary>
    /// Trims whitespace, then strips every leading and trailing double quote. Single quotes are
    /// kept.
    /// </summary>
    private static string Unquote(string value) => value.Trim().Trim('"');
}
