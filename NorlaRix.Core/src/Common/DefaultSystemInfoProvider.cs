/*
 * Builds a SystemInfo snapshot of the host from runtime and environment queries, read fresh on
 * each Get call.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using System.Runtime.InteropServices;

namespace NorlaRix.Core.Common;

public sealed class DefaultSystemInfoProvider : ISystemInfoProvider {
    public SystemInfo Get() {
        // Only the two description strings are trimmed; version and architecture pass through as
        // formatted.
        return new SystemInfo(
            RuntimeInformation.OSDescription.Trim(),
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.FrameworkDescription.Trim());
    }
}
