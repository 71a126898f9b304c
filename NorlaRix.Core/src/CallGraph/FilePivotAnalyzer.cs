/*
 * Reduces a relationship graph to its file nodes and the edges that run between two distinct
 * files, then feeds those file pairs to GraphDegrees.Analyze to get each file's fan-in, fan-out
 * and role. Rank turns the degrees into two capped lists, one ordered by fan-in and one by
 * fan-out. LoadBearing returns every file whose role is not Ordinary. Connectivity reports how
 * many files take part in any file-to-file edge and lists the rest. All three share Project, so
 * they see the same filtered edge set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.CallGraph;

/// <summary>
/// Projects a relationship graph onto its file nodes and ranks files by degree.
/// </summary>
public static class FilePivotAnalyzer
{
    private const string FileKind = "File";

    /// <summary>
    /// Returns hubs first and orchestrators second. A file with both incoming and outgoing edges
    /// can appear in both lists, and ties fall back to score and then ordinal path, so the output
    /// order is deterministic.
    /// </summary>
    public static (IReadOnlyList<FilePivot>, IReadOnlyList<FilePivot>) Rank(RelationshipGraph graph, int limit = 25)
    {
        // A non-positive limit returns early, before any projection work is done.
        if (limit <= 0)
        {
            return (Array.Empty<FilePivot>(), Array.Empty<FilePivot>());
        }

        var (files, pairs) = Project(graph);
        if (files.Count == 0 || pairs.Count == 0)
        {
            return (Array.Empty<FilePivot>(), Array.Empty<FilePivot>());
        }

        // Score counts incoming edges twice, so FanIn 3 and FanOut 2 give 3*2+2 = 8. Analyze only
        // yields ids that appear in some pair, so a file with no edges is never ranked.
        var pivots = GraphDegrees.Analyze(pairs, p => p.Item1, p => p.Item2)
            .Where(kv => files.ContainsKey(kv.Key))
            .Select(kv =>
            {
                var node = files[kv.Key];
                return new FilePivot
                {
                    Path = node.Id,
                    Name = node.Name,
                    FanIn = kv.Value.FanIn,
                    FanOut = kv.Value.FanOut,
                    Kind = ToPivotKind(kv.Value.Role),
                    Score = kv.Value.FanIn * 2d + kv.Value.FanOut,
                    Role = node.Role
                };
            })
            .ToList();

        // Any file with at least one incoming edge is eligible here, whatever its role. The
        // threshold-based role is carried separately in Kind.
        var hubs = pivots
            .Where(p => p.FanIn > 0)
            .OrderByDescending(p => p.FanIn)
            .ThenByDescending(p => p.Score)
            .ThenBy(p => p.Path, StringComparer.Ordinal)
            .Take(limit)
            .ToList();

        var orchestrators = pivots
            .Where(p => p.FanOut > 0)
            .OrderByDescending(p => p.FanOut)
            .ThenByDescending(p => p.Score)
            .ThenBy(p => p.Path, StringComparer.Ordinal)
            .Take(limit)
            .ToList();

        return (hubs, orchestrators);
    }

    /// <summary>
    /// File nodes are keyed by Id using ordinal comparison, and a later node with the same Id
    /// replaces an earlier one. Pairs leave out self-loops and edges that touch a non-file node,
    /// and the HashSet collapses duplicate edges.
    /// </summary>
    private static (Dictionary<string, RelNode>, HashSet<(string, string)>) Project(RelationshipGraph graph)
    {
        var files = new Dictionary<string, RelNode>(StringComparer.Ordinal);
        var pairs = new HashSet<(string, string)>();
        // A null or empty graph yields empty collections, so callers never have to null-check the
        // result.
        if (graph is null || graph.Nodes.Count == 0)
        {
            return (files, pairs);
        }

        foreach (var node in graph.Nodes)
        {
            if (node.Kind == FileKind)
            {
                files[node.Id] = node;
            }
        }

        if (files.Count == 0)
        {
            return (files, pairs);
        }

        foreach (var edge in graph.Edges)
        {
            if (edge.SourceId != edge.TargetId && files.ContainsKey(edge.SourceId) && files.ContainsKey(edge.TargetId))
            {
                pairs.Add((edge.SourceId, edge.TargetId));
            }
        }

        return (files, pairs);
    }

    /// <summary>
    /// Unlike Rank, this has no limit and keeps only files that crossed a GraphDegrees threshold.
    /// It orders them by score, then by ordinal path.
    /// </summary>
    public static IReadOnlyList<FilePivot> LoadBearing(RelationshipGraph graph)
    {
        var (files, pairs) = Project(graph);
        if (files.Count == 0 || pairs.Count == 0)
        {
            return Array.Empty<FilePivot>();
        }

        return GraphDegrees.Analyze(pairs, p => p.Item1, p => p.Item2)
            .Where(kv => kv.Value.Role != HubRole.Ordinary && files.ContainsKey(kv.Key))
            .Select(kv => new FilePivot
            {
                Path = kv.Key,
                Name = files[kv.Key].Name,
                FanIn = kv.Value.FanIn,
                FanOut = kv.Value.FanOut,
                Kind = ToPivotKind(kv.Value.Role),
                Score = kv.Value.FanIn * 2d + kv.Value.FanOut,
                Role = files[kv.Key].Role
            })
            .OrderByDescending(p => p.Score)
            .ThenBy(p => p.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// With five files and edges A→B and B→C, three files count as connected and D and E are
    /// returned as isolated, sorted by Id.
    /// </summary>
    public static GraphConnectivity Connectivity(RelationshipGraph graph)
    {
        var (files, pairs) = Project(graph);
        if (files.Count == 0)
        {
            // When the graph is null, the total falls back to 0 and the truncated flag to false.
            return new GraphConnectivity(Array.Empty<RelNode>(), 0, 0, graph?.TotalNodes ?? 0, graph?.Truncated ?? false);
        }

        var connected = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (source, target) in pairs)
        {
            connected.Add(source);
            connected.Add(target);
        }

        var isolated = files
            .Where(kv => !connected.Contains(kv.Key))
            .Select(kv => kv.Value)
            .OrderBy(n => n.Id, StringComparer.Ordinal)
            .ToList();

        return new GraphConnectivity(isolated, files.Count, connected.Count, graph.TotalNodes, graph.Truncated);
    }

    /// <summary>
    /// Any role other than Hub, Orchestrator or Both maps to Ordinary.
    /// </summary>
    private static PivotKind ToPivotKind(HubRole role) => role switch
    {
        HubRole.Hub => PivotKind.Hub,
        HubRole.Orchestrator => PivotKind.Orchestrator,
        HubRole.Both => PivotKind.Both,
        _ => PivotKind.Ordinary
    };
}
