/*
 * Folds (source, target) edges into distinct caller and callee sets for each id. It then gives
 * every id that appears in some edge its fan-in and fan-out counts, plus a role decided by
 * comparing those counts against thresholds derived from the graph's mean degree. Bag creates each
 * set the first time an id is seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.CallGraph;

/// <summary>
/// Language-agnostic call-graph degree fold. Every consumer feeds <c>(source, target)</c>
/// relationship edges, so this fold never sees a per-language AST. Role is decided
/// purely by degree pressure against the graph's own mean.
/// </summary>
public static class GraphDegrees
{
    /// <summary>
    /// Each threshold is the larger of its floor and three times the mean, so in a sparse graph a
    /// node still needs 4 callers or 6 callees to qualify.
    /// </summary>
    private const int HubFloor = 4;
    private const int OrchestratorFloor = 6;
    private const double PivotMultiple = 3d;

    public static IReadOnlyDictionary<string, NodeDegree> Analyze<T>(
        IEnumerable<T> edges,
        Func<T, string> source,
        Func<T, string> target)
    {
        var callers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var callees = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var edge in edges)
        {
            var a = source(edge);
            var b = target(edge);
            // Empty ids and self-edges are skipped, so an id gets a degree only if it appears in
            // some other edge.
            if (a.Length == 0 || b.Length == 0 || a == b)
            {
                continue;
            }

            // A caller→callee edge is one fact; set semantics collapse duplicate extractor rows.
            Bag(callees, a).Add(b);
            Bag(callers, b).Add(a);
        }

        // Only ids that occur in a kept edge are returned. Isolated nodes never appear in the
        // result.
        var ids = new HashSet<string>(callers.Keys, StringComparer.Ordinal);
        ids.UnionWith(callees.Keys);

        // Every distinct edge adds one to a callee set and one to a caller set, so the two means
        // are equal. For example, 10 ids and 12 edges give a mean of 1.2, and 1.2 × 3 = 3.6, so
        // the floors of 4 and 6 decide.
        var meanFanIn = ids.Count == 0 ? 0d : ids.Average(id => callers.TryGetValue(id, out var set) ? set.Count : 0);
        var meanFanOut = ids.Count == 0 ? 0d : ids.Average(id => callees.TryGetValue(id, out var set) ? set.Count : 0);
        var hubThreshold = Math.Max(HubFloor, meanFanIn * PivotMultiple);
        var orchestratorThreshold = Math.Max(OrchestratorFloor, meanFanOut * PivotMultiple);

        var degrees = new Dictionary<string, NodeDegree>(ids.Count, StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var fanIn = callers.TryGetValue(id, out var incoming) ? incoming.Count : 0;
            var fanOut = callees.TryGetValue(id, out var outgoing) ? outgoing.Count : 0;
            // The comparison is inclusive, so a node exactly at the threshold qualifies.
            var isHub = fanIn >= hubThreshold;
            var isOrchestrator = fanOut >= orchestratorThreshold;
            var role = (isHub, isOrchestrator) switch
            {
                (true, true) => HubRole.Both,
                (true, false) => HubRole.Hub,
                (false, true) => HubRole.Orchestrator,
                _ => HubRole.Ordinary
            };
            degrees[id] = new NodeDegree(fanIn, fanOut, role);
        }

        return degrees;
    }

    /// <summary>
    /// Returns the existing set, or stores and returns a new ordinal set through the assignment
    /// expression.
    /// </summary>
    private static HashSet<string> Bag(Dictionary<string, HashSet<string>> map, string key)
        => map.TryGetValue(key, out var set)
            ? set
            : map[key] = new HashSet<string>(StringComparer.Ordinal);
}
