using System.Text;

namespace NorlaRix.Core.Stacks.Scala;

/// <summary>
/// Aggregates the Scala project's dependency manifests: `build.sbt`, the Mill
/// `build.sc`, `plugins.sbt` and `Dependencies.scala`, read as one text.
/// </summary>
internal static class ScalaManifest
{
    private static readonly string[] Globs =
    [
        "build.sbt",
        "build.sc",
        "plugins.sbt",
        "Dependencies.scala",
    ];

    public static string Read(RepoScan scan)
    {
        var sb = new StringBuilder();
        // Each manifest is read through scan.Read with the limit 16, and a newline separates them
        // so regexes do not run one file's last line into the next.
        foreach (var glob in Globs) sb.Append(scan.Read(glob, 16)).Append('\n');
        return sb.ToString();
    }
}
