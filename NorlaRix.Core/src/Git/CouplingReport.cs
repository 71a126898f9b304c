namespace NorlaRix.Core.Git;

/// <summary>A temporally-coupled path pair. <c>A</c> is always the lexically smaller path so ties
/// dedupe consistently. <c>SharedCommits</c> counts commits touching both; <c>Degree</c> is the
/// confidence Tornhill uses: shared ÷ the larger of the two touches — it tells you the co-change
/// is *dominant*, not a fluke between two files that each change a lot.</summary>
public sealed record CoupledPair
{
    public required string A { get; init; }
    public required string B { get; init; }
    /// <summary>
    /// Can never exceed CommitsA or CommitsB, since every shared commit also counts toward each
    /// side.
    /// </summary>
    public int SharedCommits { get; init; }
    public int CommitsA { get; init; }
    public int CommitsB { get; init; }
    /// <summary>
    /// The divisor is the larger touch count. For example, with 6 shared commits, 10 touches of A
    /// and 8 of B, the divisor is 10, not 8.
    /// </summary>
    public int Degree { get; init; }
}

/// <summary>The coupling result for one repository's commit window.</summary>
/// <param name="Pairs">Coupled pairs, strongest co-change first.</param>
/// <param name="CommitsScanned">How many commits were considered (the recency window).</param>
/// <param name="CommitsSkippedAsSweeps">How many were dropped as project-wide sweeps.</param>
/// <param name="SweepThreshold">The file-count ceiling used for that — shown so you can sanity-check it.</param>
/// <param name="WindowFull">True when the git log was cut off at the window, i.e. there is more history. A claim of
/// "never changed together" is only as strong as how far this reaches back.</param>
public sealed record CouplingReport
{
    public IReadOnlyList<CoupledPair> Pairs { get; init; } = Array.Empty<CoupledPair>();
    public int CommitsScanned { get; init; }
    public int CommitsSkippedAsSweeps { get; init; }
    public int SweepThreshold { get; init; }
    public bool WindowFull { get; init; }
}
