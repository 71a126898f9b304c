/*
 * Holds the outcome of comparing two commits: both hashes, a relationship graph, the changes with
 * their summary and insight, and an optional merge analysis. Empty sets only the hashes and an
 * empty graph.
 */
using NorlaRix.Core.Git;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.GitDiff;

/// <summary>Immutable result of comparing two commits of a project.</summary>
public sealed record GraphDiff
{
    public required string FromHash { get; init; }
    public required string ToHash { get; init; }
    public required RelationshipGraph Graph { get; init; }
    /// <summary>
    /// Summary is not derived from Changes here. Anyone who sets Changes must also set a matching
    /// Summary, for example with DiffSummary.From.
    /// </summary>
    public IReadOnlyList<CodeChange> Changes { get; init; } = Array.Empty<CodeChange>();
    public DiffSummary Summary { get; init; } = new();

    public CommitInsight Insight { get; init; } = CommitInsight.Empty;

    /// <summary>Merge analysis (null when not requested).</summary>
    public GitMergeAnalysis? Merge { get; init; }

    /// <summary>
    /// Looks only at Changes, so a diff with a Merge or Insight set still counts as empty.
    /// </summary>
    public bool IsEmpty => Changes.Count == 0;
    public static GraphDiff Empty(string from, string to) =>
        new() { FromHash = from, ToHash = to, Graph = RelationshipGraph.Empty };
}
