using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>
/// The code-level edges of the relationship graph: declared-type
/// Inherits, resolved call-site Calls, and in-body type mentions. When
/// the graph is built by file, each becomes a
/// <see cref="FileDependencyBuilder"/> collapse to the enclosing source
/// file instead, added through <see cref="GraphBuildContext.Add"/> so
/// every edge lands in one edge list.
/// </summary>
internal static class CodeEdgePass
{
    /// <summary>Always-on (Run every build, not gated to the seam profile).</summary>
    public static void Run(GraphBuildContext g, ISymbolStore store,
        ICallGraphService callGraph, IReadOnlyList<CodeSymbol> nodeSyms)
    {
        // The file-level branch returns early, so the symbol-level inheritance, call and usage
        // loops never run when building by file.
        if (g.ByFile)
        {
            // File-level: the shared file-dependency model.
            var fileEdges = FileDependencyBuilder.Build(store, callGraph.Build(store), g.Stack, g.NodeIds);
            foreach (var edge in fileEdges)
                g.Add(edge.From, edge.To, edge.Kind);
            return;
        }

        foreach (var sym in nodeSyms)
        {
            var from = g.NodeOf(sym.FullName);
            if (from is null)
                continue;

            foreach (var bt in sym.BaseTypes)
            {
                // A base type is resolved by its simple name only, so when several declarations
                // share a name, the first class-like one wins. Generic or qualified forms are
                // reduced first.
                var target = g.Symbols.ByName.GetValueOrDefault(GraphNames.SimpleName(bt))?
                    .FirstOrDefault(d => GraphNames.IsClassLike(d.Kind));
                if (target is null)
                    continue;

                var to = g.NodeOf(target.FullName);
                // Both ends must be drawn nodes; an edge to an undrawn type is dropped silently.
                if (to is not null)
                    g.Add(from, to, RelationKind.InheritsFrom);
            }
        }

        // Resolved call edges between two drawn nodes.
        foreach (var e in callGraph.Build(store).Edges)
        {
            // Unresolved callees and calls with no caller name are skipped before the node
            // lookups.
            if (e.CalleeFullName is null || e.CallerFullName.Length == 0)
                continue;
            var from = g.NodeOf(e.CallerFullName);
            var to = g.NodeOf(e.CalleeFullName);
            if (from is not null && to is not null)
                g.Add(from, to, RelationKind.Calls);
        }

        // Which types a node's body names.
        foreach (var sym in g.Symbols.Symbols)
        {
            var from = g.NodeOf(sym.FullName);
            if (from is null)
                continue;
            foreach (var ut in sym.UsedTypes)
            {
                var target = g.Symbols.ByName.GetValueOrDefault(GraphNames.SimpleName(ut))?
                    .FirstOrDefault(d => GraphNames.IsClassLike(d.Kind));
                if (target is null)
                    continue;
                var to = g.NodeOf(target.FullName);
                if (to is not null)
                    g.AddUsage(from, to);
            }
        }
    }
}
