using NorlaRix.Core.Common;

namespace NorlaRix.Core.Workspace;

/// <summary>
/// <para>Where a session's queries are anchored: the user's real repository vs the source tree the
/// session works from.</para>
///
/// <para>These differ exactly when the source is a <i>mount</i> (<see cref="IsMounted"/>). A session is
/// pinned when <see cref="PinnedBranch"/> is non-null (<see cref="IsPinned"/>).</para>
/// </summary>
public sealed record WorkspaceTarget(
    string RepositoryPath,
    string SourcePath,
    string? PinnedBranch = null,
    string? PinnedTip = null)
{
    /// <summary>The working tree presented as its own source: a session with no pin and no mount.</summary>
    public static WorkspaceTarget WorkingTree(string repositoryPath) => new(repositoryPath, repositoryPath);

    /// <summary>Pinned to a branch.</summary>
    public bool IsPinned => PinnedBranch is not null;

    /// <summary>
    /// The source path differs from the repository path.
    /// </summary>
    public bool IsMounted => !string.Equals(RepositoryPath, SourcePath, PathPolicy.Comparison);

    /// <summary>
    /// A source-relative indexed path re-rooted at the repository. Anything that cannot be re-rooted
    /// unambiguously — escaping, unrooted, or from a different root — passes through.
    /// </summary>
    public string ToRepositoryPath(string indexedAbsolutePath)
    {
        // Unmounted means source and repository are the same tree, so the path already points at
        // the repository; an empty or relative path has no root to re-anchor.
        if (!IsMounted || string.IsNullOrEmpty(indexedAbsolutePath) || !Path.IsPathRooted(indexedAbsolutePath))
            return indexedAbsolutePath;

        try
        {
            var relative = Path.GetRelativePath(SourcePath, indexedAbsolutePath);
            // A rooted result means the two paths share no root, such as different drives; a
            // leading ".." means the file lies outside SourcePath.
            if (Path.IsPathRooted(relative) || relative.StartsWith("..", StringComparison.Ordinal))
                return indexedAbsolutePath;
            return Path.Combine(RepositoryPath, relative);
        }
        catch
        {
            // Any failure from the path APIs returns the input unchanged instead of throwing to
            // the caller.
            return indexedAbsolutePath;
        }
    }
}
