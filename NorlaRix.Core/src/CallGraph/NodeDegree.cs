namespace NorlaRix.Core.CallGraph;

/// <summary>
/// The degree of one node in the call graph — its fan-in and fan-out — and the role that counts
/// justify (refactor-jump §7, "Hot node awareness").
/// </summary>
public sealed record NodeDegree(int FanIn, int FanOut, HubRole Role)
{
    /// <summary>
    /// Heavy is decided by Role alone, never by the raw counts.
    /// </summary>
    public bool IsHeavy => Role != HubRole.Ordinary;
}
