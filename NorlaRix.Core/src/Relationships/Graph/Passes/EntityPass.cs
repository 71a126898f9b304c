using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>Data-stack pass: the node of each data entity's file links the database boundary.</summary>
internal static class EntityPass
{
  public static void Run(GraphBuildContext g)
  {
    var nodes = g.Nodes; var edges = g.Edges;
    // The database boundary is never created when there are no entities.
    if (g.Stack is not { } report || report.Entities.Count == 0) return;
    // File → node declared there, for finding each entity's node.
    var onFile = new PathIndex<string>();
    foreach (var n in nodes.Values)
      if (!string.IsNullOrEmpty(n.File)) onFile.Add(n.File, n.Id);
    var linked = g.LinkedTo("infra:database");
    foreach (var entity in report.Entities)
    {
      // linked.Add fails for nodes already linked to the database, so several entities in one file
      // yield a single edge.
      if (entity.SourceFile is not { Length: > 0 } file || !onFile.TryGet(file, out var memberId) || !linked.Add(memberId)) continue;
      // Created inside the loop so the boundary exists only once an entity actually resolves to a
      // node.
      g.EnsureBoundary("infra:database", null); // only when something links it
      edges.Add(new RelEdge { SourceId = memberId, TargetId = "infra:database", Kind = RelationKind.Touches, Label = "stored in" });
    }
  }
}
