namespace NorlaRix.Core.Relationships;

/// <summary>
/// A focused symbol plus its bounded neighborhood extracted from SymbolStore.
/// This is what Relationships mode draws — already limited, never the whole
/// project.
/// </summary>
public sealed record RelationshipGraph
{
    /// <summary>
    /// Empty has no nodes and no edges, so IsEmpty is true and Truncated is false.
    /// </summary>
    public static readonly RelationshipGraph Empty = new()
    {
        Focus = new() { Id = string.Empty, Name = string.Empty, Kind = "Unknown" }
    };
    public required RelNode Focus { get; init; }
    /// <summary>
    /// Truncated compares this count with TotalNodes. For example, 50 nodes of 120 means truncated.
    /// If TotalNodes stays 0, truncation is never reported.
    /// </summary>
    public IReadOnlyList<RelNode> Nodes { get; init; } = [];
    public IReadOnlyList<RelEdge> Edges { get; init; } = [];
    // True once the bounded node budget was reached — lets the UI say the map
    // is a slice, not a mystery about missing nodes.
    public bool Truncated => TotalNodes > Nodes.Count;
    /// <summary>
    /// A lone focus node with no edges still counts as empty.
    /// </summary>
    public bool IsEmpty => Nodes.Count <= 1 && Edges.Count == 0;

    // true: the map covers the WHOLE project (levels + cross-level edges), not
    // the one-symbol neighborhood. Lets the UI say what it is showing.
    public bool WholeProject { get; init; }

    // Nodes discovered BEFORE the bounded cap. Lets the UI say "showing N of M"
    // instead of pretending a clipped map is the whole story.
    public int TotalNodes { get; init; }
}
