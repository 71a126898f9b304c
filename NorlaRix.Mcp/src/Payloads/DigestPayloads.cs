using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Relationships.Boundaries;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payloads for the project digest.</summary>
internal static class DigestPayloads
{
    /// <summary>How many top files the digest ranks.</summary>
    private const int Hubs = 10;

    /// <remarks>
    /// Architecture, not dependencies: no repo is read (<c>get_project_dependencies</c> does that),
    /// and no definition appears at all. What the digest adds is the <b>boundary census</b>: which
    /// external components the codebase touches, one entry per boundary node of the graph.
    /// </remarks>
    internal static object ProjectDigest(RelationshipGraph g, string reason)
    {
        // Boundary nodes stand for external components, not code, so they are kept out of the
        // callable counts and listed separately below.
        var callables = g.Nodes.Where(n => !BoundaryCatalog.IsBoundaryId(n.Kind)).ToList();
        // Every endpoint of any edge counts as connected, so a node is isolated only when no edge
        // in the returned graph touches it.
        var connected = g.Edges.SelectMany(e => new[] { e.SourceId, e.TargetId }).ToHashSet(StringComparer.Ordinal);
        // The ranking sees the graph as returned, so on a truncated graph it ranks the returned slice.
        var (topFiles, _) = FilePivotAnalyzer.Rank(g, Hubs);

        // On an untruncated graph totalNodes and truncated are null, leaving nodes as the full
        // count.
        return new
        {
            focus = "summary",
            reason,
            nodes = g.Nodes.Count,
            edges = g.Edges.Count,
            isolated = callables.Count(n => !connected.Contains(n.Id)),
            totalNodes = g.Truncated ? g.TotalNodes : (int?)null,
            truncated = g.Truncated ? (bool?)true : null,
            roles = callables.Where(n => n.Role != SymbolRole.Plain).GroupBy(n => n.Role)
                .OrderByDescending(r => r.Count()).ThenBy(r => r.Key.ToString(), StringComparer.Ordinal)
                .ToDictionary(r => r.Key.ToString(), r => r.Count()),
            roleBearers = callables.Count(n => n.Role == SymbolRole.Plain),
            externalComponents = g.Nodes.Where(n => BoundaryCatalog.IsBoundaryId(n.Kind)).Select(n => new
            {
                kind = n.Kind,
                name = BoundaryCatalog.NameOf(n.Kind),
                detail = n.Detail,
            }).ToList(),
            topFiles = topFiles.Select(p => new
            {
                file = p.Path,
                primary = p.Name,
                fanIn = p.FanIn,
                fanOut = p.FanOut,
                role = RoleOrNull(p.Role),
            }),
            drillIn = new[]
            {
                "get_project_flow(focus:'app') — the same architecture as a navigable flow",
                "get_project_flow(focus:'role:<Role>') — drill into one of the roles above",
                "find_boundary_users(boundary:'<name>') — which files touch one of the seams above",
                "get_file_relationships(file:'<path>') — one file's dependents and dependencies",
            },
        };
    }

    /// <summary>
    /// Unknown is reported as null so the payload only names roles the map could assign.
    /// </summary>
    private static string? RoleOrNull(SymbolRole role) => role == SymbolRole.Plain ? null : role.ToString();
}
