using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// The bow-tie layout: code flows left to right through its own depth, while the
/// systems it touches sit at the edges — the user and entry surfaces on the left,
/// everything else it reaches on the right.
///
/// Boundaries carry real edges, so they are reachable from the code like any other
/// node. Ranking them by depth would mix them in with code, so each boundary instead
/// gets its own column outside code's depth range: a column no code node can occupy.
/// The arrows keep their drawn direction; the separation comes from layer numbers.
/// Nodes with no path to focus land in column zero.
/// </summary>
public static class FocusLayering
{
    public static RelationshipGraph Apply(RelationshipGraph graph)
    {
        // With no focus id or no nodes there is nothing to measure from, so the graph comes back
        // untouched.
        if (graph.Focus.Id.Length == 0 || graph.Nodes.Count == 0) return graph;

        // A boundary is not placed by its depth; it is pinned outside code's range.
        var depth = Depths(graph.Focus.Id, graph.Edges);
        var tier = Tiers(graph.Nodes, depth);

        // Raw columns can be negative and gappy, e.g. user -4, ingress -3, code -2..3, egress 4.
        var raw = graph.Nodes.ToDictionary(n => n.Id, n => Column(n, depth, tier), StringComparer.Ordinal);
        // Distinct raw columns are ranked in ascending order, so the smallest becomes layer 0 and
        // gaps close up. In the example above, -4..4 with no gaps maps to layers 0..8.
        var rank = raw.Values.Distinct().OrderBy(v => v).Select((v, i) => (v, i))
            .ToDictionary(p => p.v, p => p.i);
        // Every node is rewritten, so a stale IsFocus flag from an earlier pass is cleared on all
        // but the focus.
        var nodes = graph.Nodes.Select(n => n with { Layer = rank[raw[n.Id]], IsFocus = n.Id == graph.Focus.Id })
            .ToList();
        // If the focus id is not among the nodes, the incoming focus is kept as it was.
        var focus = nodes.FirstOrDefault(n => n.Id == graph.Focus.Id) ?? graph.Focus;
        return graph with { Nodes = nodes, Focus = focus };
    }

    private static bool IsBoundary(RelNode n) =>
        n.Kind.StartsWith("infra:", StringComparison.Ordinal) || n.Kind.StartsWith("flow:", StringComparison.Ordinal);

    /// <summary>Which boundary lane a node belongs in — input, output, or you.</summary>
    private static BoundaryTier Tier(RelNode n)
    {
        // The user is checked before the catalog, so it always takes its own lane even if the
        // catalog also lists it as an entry surface.
        if (n.Kind == "flow:user") return BoundaryTier.User;
        return Boundaries.BoundaryCatalog.IsEntrySurface(n.Kind) ? BoundaryTier.Ingress : BoundaryTier.Egress;
    }

    private enum BoundaryTier { User, Ingress, Egress }

    /// <summary>
    /// Three lanes outside code's range: the user two columns left of code, entry
    /// surfaces one column left, and everything else one column right.
    ///
    /// Code's own range is floored and capped at zero, so the lanes never sit inside it.
    /// </summary>
    private static (int User, int Ingress, int Egress) Tiers(
        IReadOnlyList<RelNode> nodes, IReadOnlyDictionary<string, int> depth)
    {
        // Both bounds start at zero, so the focus column is always inside code's range, even when
        // every code node is on one side of it.
        var floor = 0;
        var ceiling = 0;
        foreach (var n in nodes)
        {
            // Boundaries are skipped here, or their own depths would stretch the range they must
            // sit outside of.
            if (IsBoundary(n)) continue;
            var d = depth.TryGetValue(n.Id, out var v) ? v : 0;
            floor = Math.Min(floor, d);
            ceiling = Math.Max(ceiling, d);
        }
        // Code depths -2..3 give user -4, ingress -3 and egress 4.
        return (floor - 2, floor - 1, ceiling + 1);
    }

    private static int Column(RelNode n, IReadOnlyDictionary<string, int> depth, (int User, int Ingress, int Egress) tier)
    {
        // An unreached code node falls into the focus column, depth 0.
        if (!IsBoundary(n)) return depth.TryGetValue(n.Id, out var d) ? d : 0;

        return Tier(n) switch
        {
            BoundaryTier.User => tier.User,
            BoundaryTier.Ingress => tier.Ingress,
            _ => tier.Egress,
        };
    }

    /// <summary>Signed distance from focus on every node connected to it.</summary>
    private static Dictionary<string, int> Depths(string focusId, IReadOnlyList<RelEdge> edges)
        => SignedDepths(focusId, edges.Select(e => (e.SourceId, e.TargetId)));

    /// <summary>
    /// Depth from focus: nodes reached by following the arrows get positive depths,
    /// nodes reached only against them get negative ones. The first walk to reach a
    /// node decides its depth.
    /// </summary>
    private static Dictionary<string, int> SignedDepths(string focusId, IEnumerable<(string Source, string Target)> edges)
    {
        var down = StringComparer.Ordinal;
        var forward = new Dictionary<string, List<string>>(down);
        var backward = new Dictionary<string, List<string>>(down);
        foreach (var (source, target) in edges)
        {
            // Duplicate edges add duplicate neighbours. These are harmless because TryAdd below
            // ignores repeats.
            if (!forward.TryGetValue(source, out var fo)) forward[source] = fo = new List<string>();
            fo.Add(target);
            if (!backward.TryGetValue(target, out var bo)) backward[target] = bo = new List<string>();
            bo.Add(source);
        }

        // The focus is seeded at 0 so that neither walk can assign it a depth or queue it again.
        var depth = new Dictionary<string, int>(down) { [focusId] = 0 };

        void Walk(Dictionary<string, List<string>> adjacency, int step)
        {
            var queue = new Queue<string>();
            queue.Enqueue(focusId);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // A node with no edges in this direction ends that branch.
                if (!adjacency.TryGetValue(current, out var next)) continue;
                foreach (var id in next)
                    if (depth.TryAdd(id, depth[current] + step)) queue.Enqueue(id);
            }
        }

        Walk(forward, 1);
        // The backward walk only fills nodes the forward walk never reached.
        Walk(backward, -1);
        return depth;
    }
}
