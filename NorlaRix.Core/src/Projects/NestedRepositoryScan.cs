using System.Collections.Generic;
using System.Linq;
using NorlaRix.Core.Common;

namespace NorlaRix.Core.Projects;

/// <summary>
/// A directory below the scanned root that carries its own git entry.
/// </summary>
public sealed record NestedRepository(string Path, string RelativePath, NestedRepositoryKind Kind);

/// <summary>Everything the scan found under one root.</summary>
public sealed record NestedRepositoryReport
{
    /// <summary>
    /// Also returned on any failure, so a failed scan looks like a missing root.
    /// </summary>
    public static readonly NestedRepositoryReport Empty = new() { Root = string.Empty };

    public required string Root { get; init; }

    /// <summary>True when the root itself is the repository (a .git directory or file is present).</summary>
    public bool RootIsRepository { get; init; }

    public IReadOnlyList<NestedRepository> Nested { get; init; } = System.Array.Empty<NestedRepository>();

    /// <summary>True when the walk stopped at its directory or finding budget. The list is then partial.</summary>
    public bool Truncated { get; init; }

    /// <summary>True when nothing nested was found.</summary>
    public bool IsClean => Nested.Count == 0;

    /// <summary>
    /// The shape of a checkout root that contains the projects rather than being one:
    /// no repository of its own, but nested repositories.
    /// </summary>
    public bool RootIsContainerOfRepos => !RootIsRepository && Nested.Count > 0;

    /// <summary>
    /// The shape of a root that is a repository itself and carries further
    /// repositories inside it.
    /// </summary>
    public bool RepoWithinRepo => RootIsRepository && Nested.Count > 0;

    /// <summary>Tells declared submodules apart from separate repositories.</summary>
    public int SubmoduleCount => Nested.Count(n => n.Kind == NestedRepositoryKind.Submodule);

    /// <summary>
    /// Counts both Repository and LinkedOrUndeclared entries.
    /// </summary>
    public int SeparateRepositoryCount => Nested.Count(n => n.Kind != NestedRepositoryKind.Submodule);
}

/// <summary>
/// Finds directories under a root that carry their own git repository. A project root
/// that is a git checkout, links in another repository, or carries separate source
/// repositories under its own working directory should say so instead of treating the
/// outer repository as the whole project.
/// </summary>
public static class NestedRepositoryScan
{
    // These directories can hold thousands of files and will never contain a repository
    // that matters, so the walk skips them.
    private static readonly HashSet<string> Ignored = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "out", "build", "target", "vendor",
        "coverage", "__pycache__", "venv", ".venv", ".vs", ".idea", ".vscode",
        ".next", ".nuxt", ".svelte-kit", ".gradle", ".angular"
    };

    // Bounds that keep the walk cheap.
    private const int MaxDepth = 4;
    private const int MaxDirectories = 4000;
    private const int MaxFindings = 25;

    public static NestedRepositoryReport Scan(string root)
    {
        try
        {
            return ScanCore(root);
        }
        catch
        {
            // Nothing above this service should go down over a failed advisory scan.
            return NestedRepositoryReport.Empty;
        }
    }

    private static NestedRepositoryReport ScanCore(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root))
        {
            return NestedRepositoryReport.Empty;
        }

        // Full path without a trailing separator, so Root and every RelativePath share one base.
        var full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root));
        var rootIsRepository = HasGitEntry(full);
        // Only the root's .gitmodules is read, so submodules declared by nested repositories are
        // never matched.
        var declaredSubmodules = ReadDeclaredSubmodules(full);

        var found = new List<NestedRepository>();
        var truncated = false;
        var visited = 0;
        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((full, 0));

        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            visited++;
            // Both limits are checked only when a directory is taken off the queue. One directory
            // with many repository children can push the list past MaxFindings before the walk
            // stops.
            if (visited > MaxDirectories || found.Count >= MaxFindings)
            {
                truncated = true;
                break;
            }

            // A directory at MaxDepth was still checked for a git entry as its parent's child, but
            // its children are not listed. For example, a/b/c/d at depth 4 can be reported, but
            // nothing below it.
            if (depth >= MaxDepth)
            {
                continue;
            }

            System.Collections.Generic.IEnumerable<string> children;
            try
            {
                children = System.IO.Directory.EnumerateDirectories(dir);
            }
            catch
            {
                // An unreadable directory is skipped and the rest of the walk continues.
                continue;
            }

            foreach (var child in children)
            {
                var name = System.IO.Path.GetFileName(child);
                // The dot check also skips .git itself, so the root's own repository data is never
                // walked.
                if (name.Length == 0 || Ignored.Contains(name) || name[0] == '.')
                {
                    continue;
                }

                if (IsInsideOurWorktrees(child))
                {
                    continue;
                }

                if (HasGitEntry(child))
                {
                    // GetRelativePath uses the platform separator. Classify converts it to '/' so
                    // it can match .gitmodules values.
                    var relative = System.IO.Path.GetRelativePath(full, child);
                    var kind = Classify(child, relative, declaredSubmodules);
                    // The continue skips the enqueue, so nothing inside a found repository is
                    // searched.
                    found.Add(new NestedRepository(child, relative, kind));
                    // A repository's own checkouts are its business, not this root's.
                    continue;
                }

                queue.Enqueue((child, depth + 1));
            }
        }

        return new NestedRepositoryReport
        {
            Root = full,
            RootIsRepository = rootIsRepository,
            Nested = found,
            Truncated = truncated
        };
    }

    private static bool HasGitEntry(string directory)
    {
        var entry = System.IO.Path.Combine(directory, ".git");
        // A .git file counts too, as in submodules and linked worktrees.
        return System.IO.Directory.Exists(entry) || System.IO.File.Exists(entry);
    }

    private static NestedRepositoryKind Classify(
        string absolute, string relative, System.Collections.Generic.HashSet<string> declaredSubmodules)
    {
        // A .git directory wins even when .gitmodules lists the path. Only a .git file can become
        // Submodule.
        if (System.IO.Directory.Exists(System.IO.Path.Combine(absolute, ".git")))
        {
            return NestedRepositoryKind.Repository;
        }

        var normalized = relative.Replace('\\', '/');
        return declaredSubmodules.Contains(normalized)
            ? NestedRepositoryKind.Submodule
            : NestedRepositoryKind.LinkedOrUndeclared;
    }

    /// <summary>
    /// Declared submodule paths from <c>.gitmodules</c>, relative and without a
    /// trailing slash. Only <c>path =</c> values are read — nothing in the file is
    /// ever executed or followed.
    /// </summary>
    private static HashSet<string> ReadDeclaredSubmodules(string root)
    {
        var result = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            var file = System.IO.Path.Combine(root, ".gitmodules");
            if (!System.IO.File.Exists(file))
            {
                return result;
            }

            foreach (var rawLine in System.IO.File.ReadLines(file))
            {
                var line = rawLine.Trim();
                // Section headers and other keys are ignored; only the path values count.
                if (!line.StartsWith("path", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }

                // Normalized the same way as the relative path in Classify. For example, "path =
                // libs\core/" becomes "libs/core".
                var value = line[(equals + 1)..].Trim().Replace('\\', '/').TrimEnd('/');
                if (value.Length > 0)
                {
                    result.Add(value);
                }
            }
        }
        catch
        {
            // An unreadable .gitmodules only loses the submodule classification, not the finding.
        }

        return result;
    }

    private static bool IsInsideOurWorktrees(string directory)
    {
        try
        {
            var worktrees = PathPolicy.Normalize(AppPaths.WorktreeRoot);
            return PathPolicy.Normalize(directory).StartsWith(worktrees, System.StringComparison.Ordinal);
        }
        catch
        {
            // If the worktree root cannot be resolved, the directory is walked like any other.
            return false;
        }
    }
}
