using System.Globalization;
using System.Reflection;

namespace NorlaRix.Core.Common;

/// <summary>
/// The running build's version and build date, surfaced in the About dialog. The build date is
/// captured at real build/publish time as an <c>AssemblyMetadata</c> attribute
/// (<c>DallazoBuildDate</c>, <c>yyyy-MM-dd</c> UTC) by <c>scripts/publish.ps1</c> and the Directory.
/// Build.props dev build. The repo-commit dates this used to project from
/// (<c>CommitsByYearSummaryEntity.LatestCommitDate</c>) were misleading because any commit can be
/// backdated, so build time is the honest signal.
/// </summary>
public static class BuildInfo {
    private const string MetadataKey = "DallazoBuildDate";

    /// <summary>The build's UTC date, or null when the assembly carries no build-date metadata.</summary>
    public static DateTimeOffset? BuildDate { get; } = Read();

    /// <summary>Display version (Major.Minor.Build); never throws, falls back to "0.0.0".</summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion() {
        try {
            // Uses the entry assembly, so the version is the host app's, not this library's.
            Version? version = Assembly.GetEntryAssembly()?.GetName().Version;
            // Only three parts are shown; the revision number is dropped.
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        } catch {
            return "0.0.0";
        }
    }

    private static DateTimeOffset? Read() {
        try {
            Assembly? assembly = Assembly.GetEntryAssembly();
            if (assembly is null) {
                return null;
            }

            // The key is compared case-sensitively; the first matching attribute wins.
            AssemblyMetadataAttribute? attribute = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => string.Equals(a.Key, MetadataKey, StringComparison.Ordinal));
            // A missing attribute passes null, which fails the parse and yields null rather than
            // throwing.
            return DateTimeOffset.TryParseExact(attribute?.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
                ? value
                : null;
        } catch {
            return null;
        }
    }
}
