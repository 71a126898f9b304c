using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Cms;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>The CMS framework link: code extending or referencing a framework type of the CMS
/// (an Umbraco controller, notification handler, composer, …) links one platform hub node.</summary>
internal static class PlatformPass
{
  public static void Run(ISymbolStore store, GraphBuildContext g)
  {
    var (nodes, edges, symbols, nodeIds, byFile) = (g.Nodes, g.Edges, g.Symbols, g.NodeIds, g.ByFile);
    // Only runs for CMS extensions, not full CMS apps, and only for a CMS the platform table
    // knows.
    if (g.Stack?.Cms is not { IsFullApp: false } cms || !CmsPlatform.Has(cms.Cms)) return;

    var extenders = new HashSet<string>(StringComparer.Ordinal);

    // A node extends the framework when its base or used types name a framework type,
    // or when one of its references does.
    foreach (var s in symbols.Symbols)
    {
      var nodeId = g.NodeOf(s.FullName);
      if (nodeId is not null && !extenders.Contains(nodeId)
        && s.BaseTypes.Concat(s.UsedTypes).Any(t => CmsPlatform.IsFrameworkRef(cms.Cms, GraphNames.SimpleName(t))))
        extenders.Add(nodeId);
    }
    foreach (var r in store.AllReferences())
    {
      if (!CmsPlatform.IsFrameworkRef(cms.Cms, r.TargetName)) continue;
      // File-grained graphs use the reference's file as the node, but only when that file is a
      // node.
      var nodeId = byFile ? (nodeIds.Contains(r.FilePath) ? r.FilePath : null) : g.NodeOf(r.FromSymbolFullName);
      if (nodeId is not null) extenders.Add(nodeId);
    }
    // No extenders means no platform node is created.
    if (extenders.Count == 0) return;

    const string fwId = "infra:platform";
    // Overwrites any existing platform node; Detail counts extenders, e.g. "Umbraco · 3 files",
    // singular for one.
    nodes[fwId] = new RelNode
    {
      Id = fwId, Name = cms.Cms, Kind = "infra:platform",
      Detail = $"{cms.Label} · {extenders.Count} file{(extenders.Count == 1 ? "" : "s")}",
    };
    // Excludes the hub itself so it never links to itself.
    foreach (var id in extenders)
      if (id != fwId) edges.Add(new RelEdge { SourceId = id, TargetId = fwId, Kind = RelationKind.Touches, Label = "extends" });
  }
}
