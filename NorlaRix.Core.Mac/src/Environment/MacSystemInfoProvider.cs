/*
 * Describes the host system by running sw_vers for the product name and version, falling back to
 * fixed or runtime values, and adds the architecture and runtime description from
 * RuntimeInformation.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Mac.Environment;

/// <summary>
/// macOS implementation of <see cref="ISystemInfoProvider"/> built from <c>sw_vers</c> plus the
/// standard .NET runtime identity.
/// </summary>
public sealed class MacSystemInfoProvider : ISystemInfoProvider
{
    public SystemInfo Get()
    {
        // A null result from RunSwVers, because of a failed start, an exception or empty output,
        // falls back to "macOS" here and to Environment.OSVersion for the version.
        string name = RunSwVers("-productName") ?? "macOS";
        string version = RunSwVers("-productVersion") ?? System.Environment.OSVersion.Version.ToString();

        return new SystemInfo(
            OsName: name,
            OsVersion: version,
            Architecture: RuntimeInformation.OSArchitecture.ToString(),
            RuntimeVersion: RuntimeInformation.FrameworkDescription.Trim());
    }

    private static string? RunSwVers(string arg)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sw_vers",
                Arguments = arg,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start can return null, and it throws if sw_vers cannot be started; both
            // cases end in null.
            using var proc = Process.Start(psi);
            if (proc is null)
                return null;
            // Output is read to the end before waiting, so the process cannot block on a full
            // pipe; surrounding whitespace and the trailing newline are trimmed.
            string value = proc.StandardOutput.ReadToEnd().Trim();
            // The wait is capped at 2000 ms, and the value already read is returned whether or not
            // the process has exited.
            proc.WaitForExit(2000);
            // Empty output becomes null so that Get uses its fallback.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}
