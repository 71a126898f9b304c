/*
 * Joins what scan.Read returns for each listed Gradle file, in list order and newline-separated,
 * into one manifest string that KtorModule and other modules search by substring.
 */
namespace NorlaRix.Core.Stacks.Kotlin;

internal static class KotlinManifest
{
    private static readonly string[] Globs =
        ["build.gradle.kts", "build.gradle", "libs.versions.toml", "settings.gradle.kts", "gradle.properties"];

    public static string Read(RepoScan scan)
    {
        var buffer = new System.Text.StringBuilder();
        foreach (var glob in Globs)
            buffer.Append(scan.Read(glob)).Append('\n');
        return buffer.ToString();
    }
}
