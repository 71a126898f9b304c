namespace NorlaRix.Core.Git;

public sealed record GitBranch
{
    public required string Name { get; init; }
    public required string Tip { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsRemote { get; init; }
}

public sealed record GitFileChange(GitFileChangeKind Kind, string Path, string? OldPath = null);

public sealed record GitWorktree(string Path, string CommitHash);

/// <summary>
/// The merge base of two revisions and the conflicts found when analysing their merge.
/// </summary>
public sealed record GitMergeAnalysis
{
    public required string Ours { get; init; }
    public required string Theirs { get; init; }
    public string? MergeBase { get; init; }
    /// <summary>
    /// Defaults to true, so a record created without setting it counts as analysed.
    /// </summary>
    public bool Analyzed { get; init; } = true;
    public IReadOnlyList<GitConflict> Conflicts { get; init; } = [];
    /// <summary>
    /// Derived on each read from Conflicts, so an empty list, including the default, gives false.
    /// </summary>
    public bool HasConflicts => Conflicts.Count > 0;
}

public sealed record GitConflict
{
    public required string FilePath { get; init; }
    public string Hunk { get; init; } = string.Empty;
}

/// <summary>
/// A summary of one file's git log.
/// </summary>
public sealed record GitFileHistory
{
    public GitCommit Last { get; init; }
    public DateTimeOffset? FirstAddedDate { get; init; }
    public int CommitCount { get; init; }
    public int AuthorCount { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null when not set.
    /// </summary>
    public IReadOnlyList<GitCommit> Recent { get; init; } = [];
}
