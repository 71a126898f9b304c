namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// One row of the co-change (temporal coupling) table.
/// </summary>
public sealed record CouplingRow(
    string Name,
    string Path,
    int Degree,
    int SharedCommits,
    int TotalCommits,
    bool HasCodeLink)
{
    /// <summary>"8/11"-style string: shared commits out of total commits.</summary>
    public string Shared => $"{SharedCommits}/{TotalCommits}";
}
