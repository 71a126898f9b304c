using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>Stack pass: code calling HTTP endpoints links the endpoint it reaches in the app, else the external API boundary.</summary>
internal static class ConsumedEndpointPass
{
  // At most this many nodes of one file stand in for a call named after that file.
  private const int ConsumedCallersPerFile = 4;

  /// <summary>
  /// Runs once per graph build; adds Calls edges between nodes and Touches edges to
  /// infra:externalapi, then may remove the latter again for apps that only called themselves.
  /// </summary>
  public static void Run(GraphBuildContext g, IReadOnlyList<CodeSymbol> nodeSyms)
  {
    if (g.Stack is not { } report || report.ConsumedEndpoints is not { Count: > 0 } consumed)
      return;
    // Consumed calls name handlers unqualified ("BrowseService"); map the short name to the full name.
    var nodeByName = new Dictionary<string, string>(StringComparer.Ordinal);
    // TryAdd keeps the first symbol per short name, so two types sharing a simple name resolve to
    // whichever comes first in nodeSyms.
    foreach (var s in nodeSyms)
      nodeByName.TryAdd(GraphNames.SimpleName(s.FullName), s.FullName);
    // File stem → nodes defined in it, for consumed calls named after their file.
    var nodesByFileStem = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    foreach (var nodeId in g.NodeIds)
    {
      // In a file-grained graph the node id is itself the file path; otherwise the symbol's file
      // is looked up and may be missing.
      var file = g.ByFile ? nodeId : g.Symbols.ByFull.GetValueOrDefault(nodeId)?.FilePath;
      if (string.IsNullOrEmpty(file)) continue;
      var stem = Path.GetFileNameWithoutExtension(file);
      if (!nodesByFileStem.TryGetValue(stem, out var list)) nodesByFileStem[stem] = list = [];
      // Caps each stem at four nodes, so a file defining six types contributes only its first four
      // as callers.
      if (list.Count < ConsumedCallersPerFile) list.Add(nodeId);
    }
    // File → node declared there, for resolving the serving side by file. Every node that has a file.
    var nodeIdByFile = new PathIndex<string>();
    foreach (var n in g.Nodes.Values)
      if (!string.IsNullOrEmpty(n.File)) nodeIdByFile.Add(n.File, n.Id);
    // A request to our own origin matching one of our endpoints is already that edge — same
    // service, different wire spelling. A third service is `externalapi`.
    var own = ConsumedUrl.OwnAuthorities.From(g.Stack.Containers);
    var consumedCallers = new HashSet<string>(StringComparer.Ordinal);
    var outboundCallers = new HashSet<string>(StringComparer.Ordinal);
    // Served endpoints by normalised path — what an own-origin request reaches.
    var servedByPath = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var ep in g.Stack.Endpoints)
    {
      // Endpoints whose serving node cannot be resolved are left out, so own-origin requests to
      // them go to externalapi.
      var sid = ResolveServingNode(ep, g, nodeByName, nodeIdByFile);
      if (sid is not null)
        servedByPath[GraphNames.NormalizeRoute(ConsumedUrl.Split(ep.Route).Path)] = sid;
    }
    // Callers resolve by handler name first, else to the nodes defined in the file the handler names.
    foreach (var ep in g.Stack.ConsumedEndpoints)
    {
      var parts = ConsumedUrl.Split(ep.Route);
      var path = GraphNames.NormalizeRoute(parts.Path);
      // Whether the request targets one of our own containers; only then can it resolve to an
      // internal edge.
      var local = own.Owns(parts.Authority);
      foreach (var caller in ResolveConsumedCallers(ep.Handler, nodeByName, nodesByFileStem))
      {
        consumedCallers.Add(caller);
        // A caller reaching its own endpoint gets no self-edge and is treated as outbound instead.
        if (local && servedByPath.TryGetValue(path, out var served) && served != caller)
        {
          g.Add(caller, served, RelationKind.Calls);
          g.MatchedInternally(ep);
        }
        else
        {
          outboundCallers.Add(caller);
          g.Touch("infra:externalapi", caller, "calls");
        }
      }
    }
    // Must run after every consumed call is resolved, since it compares all callers against all
    // outbound ones per app.
    SuppressInternalOnlyClients(g, consumedCallers, outboundCallers);
  }

  /// <summary>Apps whose consumed calls all reached their own endpoints keep no external API link:
  /// their `externalapi` edges are removed, and the boundary goes when nothing uses it.</summary>
  private static void SuppressInternalOnlyClients(GraphBuildContext g, HashSet<string> consumedCallers,
    HashSet<string> outboundCallers)
  {
    // Nodes with no app share the sentinel "\0none" so they group together; the NUL keeps it from
    // colliding with a real app name.
    var appsThatCalled = consumedCallers.Select(nodeId => g.AppOfNode(nodeId) ?? "\0none").ToHashSet(StringComparer.Ordinal);
    var appsWithCodeLink = outboundCallers.Select(nodeId => g.AppOfNode(nodeId) ?? "\0none").ToHashSet(StringComparer.Ordinal);
    // Leaves the apps where every consumed call matched internally; if none remain, nothing is
    // removed.
    appsThatCalled.ExceptWith(appsWithCodeLink);
    if (appsThatCalled.Count == 0) return;
    foreach (var id in g.Edges.Where(e => e.Kind == RelationKind.Touches && e.TargetId == "infra:externalapi"
               && appsThatCalled.Contains(g.AppOfNode(e.SourceId) ?? "\0none")).Select(e => e.SourceId).Distinct(StringComparer.Ordinal).ToList())
      g.Untouch("infra:externalapi", id);
    // Untouching alone leaves the boundary node behind; this drops it once no edge points at it.
    g.DropBoundaryIfUnused("infra:externalapi");
  }

  /// <summary>The node an endpoint enters: by name in a symbolic graph, by file in a file-grained
  /// one, each falling back to the other.</summary>
  private static string? ResolveServingNode(Endpoint ep, GraphBuildContext g,
    IReadOnlyDictionary<string, string> nodeByName, PathIndex<string> nodeIdByFile)
  {
    var sid = g.ByFile
      ? ByFile() ?? ByName()
      : ByName() ?? ByFile();
    // Rejects a resolved id that is not a graph node, so callers never link to a missing target.
    return sid is not null && g.NodeIds.Contains(sid) ? sid : null;

    string? ByFile() => ep.SourceFile is { Length: > 0 } f && nodeIdByFile.TryGet(f, out var sid) ? sid : null;
    string? ByName()
    {
      // Strips the method part: "Ns.BrowseService.Get" becomes "Ns.BrowseService"; a handler with
      // no dot, or a leading dot, is used whole.
      var handlerClass = ep.Handler.LastIndexOf('.') is > 0 and var dot ? ep.Handler[..dot] : ep.Handler;
      return nodeByName.TryGetValue(GraphNames.SimpleName(handlerClass), out var sid) ? sid : null;
    }
  }

  /// <summary>The calling nodes of a consumed call: the node its handler names, else the nodes
  /// defined in the file whose stem the handler names.</summary>
  private static IEnumerable<string> ResolveConsumedCallers(string? handler,
    IReadOnlyDictionary<string, string> nodeByName,
    IReadOnlyDictionary<string, List<string>> nodesByFileStem)
  {
    // A call with no handler has no caller and adds no edges.
    if (string.IsNullOrEmpty(handler)) yield break;
    // An exact short-name match wins; the file-stem lookup is only tried when none exists.
    if (nodeByName.TryGetValue(handler, out var direct)) yield return direct;
    else if (nodesByFileStem.TryGetValue(handler, out var inFile))
      foreach (var n in inFile) yield return n;
  }
}
