/*
 * Declares the git operations the core relies on, with the repository path passed on every call
 * rather than held by the service. Reads of history, commits, branches, diffs, file contents,
 * merge analysis and summaries return synchronously. Adding a worktree and cloning are
 * asynchronous and cancellable. Many reads take an optional reference, null by default, and a
 * count bound such as recent, limit, window or skip.
 */
using NorlaRix.Core.Git;

namespace NorlaRix.Core.Abstractions;

public interface IGitService
{
    bool IsAvailable { get; }
    bool IsRepository(string repositoryPath);
    GitFileHistory GetFileHistory(string repositoryPath, string filePath, int recent = 5, string? reference = null);
    IReadOnlyList<FileTouchingCommit> GetCommitsTouching(string repositoryPath, IReadOnlyList<string> files, int limit = 30);
    /// <summary>
    /// Pairs each commit with the files it touched, across a window of 500 commits by default.
    /// </summary>
    IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Files)> GetCommitFileSets(string repositoryPath, int window = 500, string? reference = null);
    IReadOnlyList<string> ListTrackedFiles(string repositoryPath, IReadOnlyList<string> pathspecs);
    IReadOnlyList<GitCommit> GetRecentCommits(string repositoryPath, int limit = 30, string? reference = null);
    IReadOnlyList<GitBranch> GetBranches(string repositoryPath);
    IReadOnlyList<GitCommit> GetCommits(string repositoryPath, string? reference = null, int limit = 50, int skip = 0);
    /// <summary>
    /// AddWorktreeAsync returns the GitWorktree that RemoveWorktree later takes back.
    /// </summary>
    Task<GitWorktree> AddWorktreeAsync(string repositoryPath, string commitHash, CancellationToken cancellationToken = default);
    void RemoveWorktree(string repositoryPath, GitWorktree worktree);
    void PruneWorktrees(string repositoryPath);
    string? ParentHash(string repositoryPath, string commitHash);
    IReadOnlyList<GitFileChange> GetChangedFiles(string repositoryPath, string fromHash, string toHash);
    GitDiffStats GetDiffStats(string repositoryPath, string fromHash, string toHash);
    string? GetFileAtCommit(string repositoryPath, string commitHash, string relativePath);
    GitMergeAnalysis? AnalyzeMerge(string repositoryPath, string ours, string theirs);
    GitRepoSummary GetRepoSummary(string repositoryPath, int recent = 6, string? reference = null);
    Task<GitCloneResult> CloneAsync(
        string url,
        IProgress<GitCloneProgress>? progress = null,
        string? destinationDirectory = null,
        CancellationToken cancellationToken = default);
}
