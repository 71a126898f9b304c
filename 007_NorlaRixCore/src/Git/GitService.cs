namespace NorlaRix.Core.Git;

/// <summary>A single commit.</summary>
public sealed record GitCommit
{
    /// <summary>
    /// Every member is required, so a commit can only be built with all five set in its
    /// initializer.
    /// </summary>
    public required string Hash { get; init; }
    public required string ShortHash { get; init; }
    public required string Author { get; init; }
    public required string Message { get; init; }
    public required DateTimeOffset Date { get; init; }
}

/// <summary>What a diff between two points amounts to.</summary>
public sealed record GitDiffStats(int FilesChanged, int Insertions, int Deletions, int BinaryFiles)
{
    /// <summary>An empty diff &#8212; nothing changed either way.</summary>
    public static readonly GitDiffStats Empty = new(0, 0, 0, 0);
    /// <summary>
    /// Binary files are left out, so a diff that counts only binary files but no changed files is
    /// still empty.
    /// </summary>
    public bool IsEmpty => FilesChanged == 0 && Insertions == 0 && Deletions == 0;
}

/// <summary>A repository's state, summarised: the newest commit, when the history began, how many commits there are, how many people wrote them, and the branch they're on.</summary>
public sealed record GitRepoSummary
{
    /// <summary>The newest commit.</summary>
    public GitCommit? Last { get; init; }

    /// <summary>When the oldest commit in the history was written. <c>null</c> when there are no commits.</summary>
    public DateTimeOffset? FirstCommitDate { get; init; }

    public int CommitCount { get; init; }
    public int Contributors { get; init; }
    public string? Branch { get; init; }

    /// <summary>The most recent commits, newest first.</summary>
    public IReadOnlyList<GitCommit> Recent { get; init; } = [];
}
