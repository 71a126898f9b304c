using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Projects;

/// <summary>
/// Which registered project owns a given path, and which project a given folder should become.
///
/// Kept out of <see cref="ProjectManager"/> because it is pure path arithmetic over value objects:
/// it talks to no registry, holds no state, and is the same decision wherever it is asked (opening a
/// search result, restoring editor tabs, registering a folder the user dropped or was handed).
/// </summary>
public static class ProjectScope
{
    /// <summary>
    /// How far above a file <see cref="SuggestRoot"/> will look for a containing project.
    ///
    /// A project that deep inside another is a packaged sample or a vendored copy, and walking out of
    /// it lands the editor on a parent folder the user never asked for. Twenty-four contiguous directories
    /// with no manifest is not an ancestor project, it is the end of the file system.
    /// </summary>
    private const int MaxAscent = 24;

    /// <summary>Manifests that say "this whole folder is one project" rather than "this is one of several".</summary>
    private static readonly string[] RootManifests =
    [
        "package.json", "pom.xml", "build.gradle", "build.gradle.kts", "build.sbt",
        "Cargo.toml", "go.mod", "pubspec.yaml", "composer.json", "pyproject.toml",
        "requirements.txt", "Gemfile",
    ];

    /// <summary>
    /// The most specific project whose source tree contains <paramref name="path"/>, or null when
    /// none does. When two projects nest, the inner one wins.
    /// </summary>
    public static Project? Owning(IEnumerable<Project> projects, string path)
    {
        var normalized = PathPolicy.Normalize(path);

        Project? best = null;
        int bestLength = -1;
        foreach (var project in projects)
        {
            var root = PathPolicy.Normalize(project.Path);
            // A longer root that also contains the path lies inside the shorter one. Example: for
            // /repo/samples/app/a.cs, /repo/samples/app beats /repo. On equal length the first
            // project seen is kept.
            if (!Contains(root, normalized) || root.Length <= bestLength) continue;
            best = project;
            bestLength = root.Length;
        }
        return best;
    }

    /// <summary>Every project strictly inside <paramref name="root"/>, the folder itself excluded.</summary>
    public static IReadOnlyList<Project> Inside(IEnumerable<Project> projects, string root)
    {
        var normalized = PathPolicy.Normalize(root);
        return projects
            .Where(p => Contains(normalized, PathPolicy.Normalize(p.Path))
                     && !string.Equals(PathPolicy.Normalize(p.Path), normalized, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// The folder that should become the project, chosen from a single known file.
    ///
    /// A workspace is a repository, so the highest ancestor carrying a .git entry (folder or file)
    /// wins. Failing that, the highest ancestor declaring a project manifest, so a packaged sample
    /// (which carries its own build files and manifests, as real fixtures do) cannot swallow the
    /// repository it was copied out of. Failing both, the folder the file lives in.
    ///
    /// <paramref name="preferredRoot"/> starts the search at the workspace the editor is already
    /// showing when the file lies inside it.
    /// </summary>
    public static string SuggestRoot(string filePath, string? preferredRoot)
    {
        var start = StartingPoint(filePath, preferredRoot);

        string? gitRoot = null;
        string? manifestRoot = null;

        var candidate = start;
        // The walk does not stop at the first hit. Later, higher matches overwrite earlier ones,
        // so the highest wins. GetDirectoryName returns null above the file-system root, which
        // ends the loop. Example: with .git at /r and package.json at /r/a, a file in /r/a/b gives
        // /r.
        for (int ascended = 0; ascended < MaxAscent && candidate is not null; candidate = Path.GetDirectoryName(candidate), ascended++)
        {
            // A folder holding both .git and a manifest is recorded only as a git root.
            if (Directory.Exists(Path.Combine(candidate, ".git")) || File.Exists(Path.Combine(candidate, ".git")))
                gitRoot = candidate;
            else if (HasRootManifest(candidate))
                manifestRoot = candidate;
        }

        // The manifest root is used only when no .git appears anywhere within the walk.
        return Path.TrimEndingDirectorySeparator(gitRoot ?? manifestRoot ?? start);
    }

    private static string StartingPoint(string filePath, string? preferredRoot)
    {
        var fullFile = Path.TrimEndingDirectorySeparator(Path.GetFullPath(filePath));
        // A directory is accepted and starts from itself. A root path has no parent, so it falls
        // back to itself.
        var folder = Directory.Exists(fullFile) ? fullFile : Path.GetDirectoryName(fullFile) ?? fullFile;

        // A file inside the workspace the editor is looking at starts from that workspace;
        // a file outside it has nothing to do with what is on screen, so the ordinary search stands.
        if (!string.IsNullOrWhiteSpace(preferredRoot))
        {
            // Starting at the workspace skips any .git or manifest between the file and the
            // workspace, so a nested folder cannot take over.
            var workspace = Path.GetFullPath(preferredRoot);
            if (Contains(PathPolicy.Normalize(workspace), PathPolicy.Normalize(fullFile)))
                return workspace;
        }

        return folder;
    }

    private static bool HasRootManifest(string directory)
    {
        foreach (var manifest in RootManifests)
        {
            if (File.Exists(Path.Combine(directory, manifest)))
                return true;
        }

        // Solution files count as whole-folder manifests.
        return Directory.EnumerateFiles(directory, "*.sln").Any()
            || Directory.EnumerateFiles(directory, "*.slnx").Any();
    }

    private static bool Contains(string root, string candidate) => PathPolicy.Contains(root, candidate);
}
