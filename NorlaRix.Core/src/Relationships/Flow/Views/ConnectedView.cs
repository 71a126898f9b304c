/*
 * Builds node-and-edge views from a chosen set of graph ids. RoleGraph seeds with one role's code
 * nodes and widens them along outgoing edges up to a cap. WholeGraph takes every code node and
 * boundary uncapped. Both pass their set to BuildConnected, which keeps only edges whose two ends
 * are both in the set.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Flow;
using NorlaRix.Core.Relationships.Roles;

namespace NorlaRix.Core.Relationships.Flow.Views;

/// <summary>Two views built from the connected graph — <c>RoleGraph</c> (every node of one role
/// plus its forward closure, capped) and <c>WholeGraph</c> (every code node and boundary).</summary>
internal static class ConnectedView
{
    /// <summary>
    /// Limits the closure size, seeds included: with 90 or more seeds, no neighbours are added at
    /// all.
    /// </summary>
    private const int ConnectedNodeCap = 90;

    public static FlowView RoleGraph(FlowGraph g, SymbolRole role)
    {
        var seeds = g.Code.Where(c => c.Role == role).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        return BuildConnected(g, ClosureFrom(g, seeds), RoleCatalog.Label(role), FlowLevel.RoleFiles);
    }

    public static FlowView WholeGraph(FlowGraph g)
    {
        var seeds = g.Code.Select(c => c.Id).Concat(g.Boundaries.Select(b => b.Id)).ToHashSet(StringComparer.Ordinal);
        return BuildConnected(g, seeds, g.ScopedName ?? "Whole project", FlowLevel.RoleFiles);
    }

    internal static FlowView BuildConnected(FlowGraph g, HashSet<string> included, string focusLabel, FlowLevel level)
    {
        // Self-loops are dropped, and an edge survives only when both ends were included.
        var kept = g.Edges.Where(e => e.SourceId != e.TargetId && included.Contains(e.SourceId) && included.Contains(e.TargetId)).ToList();
        // Ids missing from ById are skipped rather than failing the lookup. Code nodes take their
        // layer from their role.
        var nodes = included.Where(g.ById.ContainsKey).Select(id => g.ById[id]).Select(n => FlowGraph.IsBoundary(n)
            ? FlowGraph.Boundary(n)
            : new FlowNode
            {
                Id = n.Id, Label = n.Name, Kind = FlowNodeKind.Member, Role = n.Role, RoleEvidence = n.RoleEvidence,
                RoleReason = n.RoleReason, Structure = n.Structure, Layer = RoleCatalog.Layer(n.Role),
                File = n.File, Line = n.Line, CanDrill = true,
            }).ToList();
        var edges = kept.Select(e => new FlowEdge { SourceId = e.SourceId, TargetId = e.TargetId, Label = FlowEdgeLabel.For(e.Kind) }).ToList();
        return new FlowView { Level = level, FocusLabel = focusLabel, Nodes = nodes, Edges = edges };
    }

    private static HashSet<string> ClosureFrom(FlowGraph g, HashSet<string> seeds)
    {
        var bySource = g.Edges.Where(e => e.SourceId != e.TargetId).GroupBy(e => e.SourceId, StringComparer.Ordinal)
            .ToDictionary(i => i.Key, k => k.ToList(), StringComparer.Ordinal);
        var all = seeds.ToHashSet(StringComparer.Ordinal);
        var queue = new Queue<string>(seeds);
        // This is a breadth-first walk, so nearer callees are kept first when the cap cuts the set
        // short.
        while (queue.Count > 0 && all.Count < ConnectedNodeCap)
        {
            if (!bySource.TryGetValue(queue.Dequeue(), out var outgoing)) continue;
            foreach (var e in outgoing)
            {
                if (all.Count >= ConnectedNodeCap) break;
                // Only targets known to ById are added, and the set's Add result makes sure each
                // node is queued once, even when the graph has cycles.
                if (g.ById.ContainsKey(e.TargetId) && all.Add(e.TargetId)) queue.Enqueue(e.TargetId);
            }
        }
        return all;
    }
}
