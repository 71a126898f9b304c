using NorlaRix.Core.GitDiff;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Diffs the symbol/call graph of one commit against another — the "what did the
/// architecture gain, lose, or change between A and B" view.
/// </summary>
public interface IGitDiffService
{
    /// <summary>
    /// Compares the graph at two commits; analyzeMerge selects merge analysis.
    /// </summary>
    Task<GraphDiff> DiffCommitsAsync(
        string repositoryPath,
        string fromHash,
        string toHash,
        bool analyzeMerge = false,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops cached diff results for the repository.
    /// </summary>
    void ClearCache(string repositoryPath);
}
