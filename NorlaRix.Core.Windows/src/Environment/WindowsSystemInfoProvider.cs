/*
 * Reports the OS name, version, architecture and .NET runtime description. It prefers the
 * registry's product name and display version, and falls back to "Windows" and the Environment
 * version when those values are missing or unreadable.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using Microsoft.Win32;

namespace NorlaRix.Core.Windows.Environment;

[SupportedOSPlatform("windows")]
public sealed class WindowsSystemInfoProvider : ISystemInfoProvider
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public SystemInfo Get()
    {
        var name = "Windows";
        // This Environment-based version is kept unless the registry supplies both a display
        // version and a build.
        var version = System.Environment.OSVersion.Version.ToString();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            if (key is not null)
            {
                name = key.GetValue("ProductName") as string ?? name;
                var displayVersion = key.GetValue("DisplayVersion") as string;
                var build = key.GetValue("CurrentBuild") as string;
                // Both values must be present: for example "23H2" and "22631" give "23H2 (build
                // 22631)". If either is missing, the earlier version string stays.
                version = displayVersion is not null && build is not null
                    ? $"{displayVersion} (build {build})"
                    : version;
            }
        }
        catch
        {
            // Registry access failures are non-fatal for diagnostics.
        }

        // The architecture and runtime description come from RuntimeInformation, and the runtime
        // description is trimmed of surrounding whitespace.
        return new SystemInfo(
            name,
            version,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.FrameworkDescription.Trim());
    }
}
