/*
 * Links each node in the middleware role to the API boundary with an "intercepts" edge; the
 * boundary is created only when there is at least one such node.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>API-stack pass: middleware components link the API boundary.</summary>
internal static class MiddlewarePass
{
  public static void Run(GraphBuildContext g)
  {
    var nodes = g.Nodes; var edges = g.Edges;
    var middleware = nodes.Values.Where(n => n.Role == SymbolRole.Middleware).ToList();
    if (middleware.Count == 0) return;
    g.EnsureBoundary("infra:api", null); // only when a middleware component exists
    var linked = g.LinkedTo("infra:api");
    foreach (var node in middleware)
    {
      // Skips the boundary itself, so it never links to itself, and any node that linked.Add
      // refuses, so a node gets at most one edge.
      if (node.Id == "infra:api" || !linked.Add(node.Id)) continue;
      edges.Add(new RelEdge { SourceId = node.Id, TargetId = "infra:api", Kind = RelationKind.Touches, Label = "intercepts" });
    }
  }
}
