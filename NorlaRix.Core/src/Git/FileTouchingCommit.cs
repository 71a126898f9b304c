namespace NorlaRix.Core.Git;

/// <summary>A commit alongside the files it touched (post-filter — see <see cref="GitCouplingAnalyzer"/>).</summary>
public sealed record FileTouchingCommit
{
    public required GitCommit Commit { get; init; }
    /// <summary>
    /// Defaults to empty, so a commit whose files were all filtered out still needs no null check.
    /// </summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
}
