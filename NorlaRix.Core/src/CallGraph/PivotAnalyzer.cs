namespace NorlaRix.Core.CallGraph;

/// <summary>
/// Aggregate report over the whole symbol graph: where change risk concentrates and how
/// resolved the graph actually is. A default instance is an empty report (no callable symbols).
/// </summary>
public sealed record PivotReport
{
    /// <summary>Callables ranked by blast radius (highest fan-in first).</summary>
    public IReadOnlyList<CodePivot> Impact { get; init; } = [];

    /// <summary>Callables ranked by complexity times fan-in — the riskiest to change.</summary>
    public IReadOnlyList<CodePivot> Heavy { get; init; } = [];

    /// <summary>
    /// File→file pivots ranked by caller breadth (distinct calling files first) — blast radius at
    /// session granularity: changing the top file forces a reload of every session that pulled it in.
    /// </summary>
    public IReadOnlyList<FilePivot> FileImpact { get; init; } = [];

    /// <summary>File→file pivots ranked by call mass (total call edges first).</summary>
    public IReadOnlyList<FilePivot> FileHeavy { get; init; } = [];

    /// <summary>Number of callable symbols measured.</summary>
    public int CallableCount { get; init; }

    /// <summary>Mean fan-in across callables — how entangled the codebase is on average.</summary>
    public double AvgFanIn { get; init; }

    /// <summary>Mean fan-out across callables — average reach per symbol.</summary>
    public double AvgFanOut { get; init; }

    /// <summary>How labeled call edges were classified. The ambiguity/unresolved shares are the ground-truth trust meter.</summary>
    public PivotEdgeAccounting Edges { get; init; } = new PivotEdgeAccounting();
}

/// <summary>
/// How the graph's labeled call edges got classified — the soundness meter a single ambiguity
/// score can't give you. Ambiguous (name-keyed fallback) and Unresolved (no underlying symbol)
/// are both unknown fan-in counted as if known, so Impact/Heavy undercount wherever they are high.
/// Test/plumbing callers are known fan-in but rarely what "blast radius" should mean, so they're
/// counted separately rather than folded into Unresolved.
/// </summary>
public sealed record PivotEdgeAccounting
{
    /// <summary>Every labeled call edge attempt (successful and unsuccessful).</summary>
    public int Total { get; init; }

    /// <summary>Resolved edges that feed Impact/Heavy (real code, one unambiguous target).</summary>
    public int Counted { get; init; }

    /// <summary>Resolved through a name-keyed fallback that can't tell same-named symbols apart.</summary>
    public int Ambiguous { get; init; }

    /// <summary>No underlying symbol reference — architectural edge was created, fan-in unknown.</summary>
    public int Unresolved { get; init; }

    /// <summary>Resolved, but test/plumbing code: known fan-in that inflates production-rooted rankings.</summary>
    public int TestOrPlumbing { get; init; }

    /// <summary>Fraction of edges the pivot scores actually count. Low → Impact/Heavy can look fine while blind.</summary>
    public double CountedFraction => Total == 0 ? 0 : (double)Counted / Total;
}

/// <summary>
/// Connectivity of the indexed graph — symbols that have a code node but no recorded edges at all.
/// </summary>
/// <param name="Isolated">Code-node symbols with zero edges in or out, capped for display.</param>
/// <param name="CodeNodes">How many code-node symbols were considered.</param>
/// <param name="ConnectedNodes">How many of them have at least one edge.</param>
/// <param name="TotalNodes">Every node in the graph (all node types), for context.</param>
/// <param name="Truncated">True if the isolated list was cut off at the display cap.</param>
public sealed record GraphConnectivity(
    IReadOnlyList<Relationships.RelNode> Isolated,
    int CodeNodes,
    int ConnectedNodes,
    int TotalNodes,
    bool Truncated);
