using NorlaRix.Core.Models;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Core.Relationships.Flow.Views;

/// <summary>
/// The Features level: the product's own vocabulary. Each named feature becomes a card,
/// layered by its dependencies on other features, with the boundaries its code crosses
/// and the entry boundaries alongside. Edges are code dependencies lifted to the features
/// that own their endpoints: one feature's class using another's is real coupling to
/// surface.
///
/// Each card's <see cref="Facts"/> are why the feature and its files were claimed [P53].
/// </summary>
internal static class FeaturesView
{
    // Features start on the first feature layer; Shared always sits on the last.
    private const int FirstFeatureLayer = 2;
    /// <summary>
    /// A three-step pass bound in Layer caps how far a dependency chain can push a feature;
    /// anything deeper lands on this layer with Shared.
    /// </summary>
    private const int LastFeatureLayer = 5;

    public static FlowView Build(FlowGraph g)
    {
        var map = g.Features;
        var nodes = new List<FlowNode>();
        var edges = new List<FlowEdge>();

        // The features of each code node, and how many nodes each feature holds.
        var featuresOf = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var n in g.Code)
        {
            // Code nodes without a file fall back to their id, so a node keyed by path can still
            // match a feature.
            var fs = map.FeaturesForFile(n.File ?? n.Id);
            if (fs.Count == 0)
            {
                continue; // configuration, infrastructure, markup: nothing to label
            }
            featuresOf[n.Id] = fs;
            foreach (var f in fs)
            {
                // A node in two features counts toward both, so feature counts can add up to more
                // than the number of code nodes.
                counts[f] = counts.GetValueOrDefault(f) + 1;
            }
        }

        // Features keep the map's order, with Shared appended last; features that own no code node
        // are dropped, so empty cards never appear.
        var featureNames = map.Features.Concat(["Shared"]).Where(counts.ContainsKey).ToList();
        if (featureNames.Count == 0)
        {
            // With no labelled code there are no cards, and the level is returned empty instead of
            // falling back to another view.
            return new FlowView { Level = FlowLevel.Features, FocusLabel = g.ScopedName ?? "Features" };
        }

        // Which cards touch which boundaries, and the cross-feature flow between them.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var touchedBoundaries = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in g.Edges)
        {
            // Only edges leaving labelled code count; an edge from a boundary or unlabelled file
            // is ignored at this level.
            if (!featuresOf.TryGetValue(r.SourceId, out var srcFs))
            {
                continue;
            }
            // An edge into a boundary is handled here and never treated as a feature-to-feature
            // edge, even if the boundary somehow had features.
            if (g.ById.TryGetValue(r.TargetId, out var target) && FlowGraph.IsBoundary(target))
            {
                if (target.Kind == "infra:ui")
                {
                    // Views are not drawn at this level.
                    continue;
                }
                foreach (var f in srcFs)
                {
                    var to = FocusId.ForFeature(f);
                    // The key joins source and target with a bar, so each feature-to-boundary edge
                    // is drawn once however many code edges produce it.
                    if (seen.Add(to + "|" + target.Id))
                    {
                        edges.Add(new FlowEdge { SourceId = to, TargetId = target.Id });
                        touchedBoundaries.Add(target.Id);
                    }
                }
                continue;
            }
            if (!featuresOf.TryGetValue(r.TargetId, out var dstFs))
            {
                continue;
            }
            foreach (var f in srcFs)
            {
                foreach (var t in dstFs)
                {
                    // Self-edges are skipped: a feature using its own classes is not coupling. A
                    // node in features A and B that uses one in C yields both A→C and B→C.
                    if (!string.Equals(f, t, StringComparison.Ordinal) && seen.Add(FocusId.ForFeature(f) + "|" + FocusId.ForFeature(t)))
                    {
                        edges.Add(new FlowEdge { SourceId = FocusId.ForFeature(f), TargetId = FocusId.ForFeature(t) });
                    }
                }
            }
        }

        // Each feature sits at least one layer past the features that depend on it.
        // Shared stays the last row: every feature's dependency.
        var layer = Layer(featureNames, edges);

        foreach (var name in featureNames)
        {
            nodes.Add(new FlowNode
            {
                Id = FocusId.ForFeature(name),
                Label = name,
                Kind = FlowNodeKind.Feature,
                Count = counts[name],
                Layer = layer[name],
                CanDrill = true,
                Facts = Facts(map, name)
            });
        }
        // A boundary appears when some feature reaches it, or always when it is an entry boundary,
        // even with no edge to it.
        foreach (var b in g.Boundaries)
        {
            if (b.Kind == "infra:ui")
            {
                // Views are not drawn at this level.
                continue;
            }
            if (touchedBoundaries.Contains(b.Id) || FlowGraph.IsEntryBoundary(b.Kind))
            {
                nodes.Add(FlowGraph.Boundary(b));
            }
        }

        // The user is added last so its lookup sees every card already placed, including the
        // boundaries.
        AddUser(g, featuresOf, nodes, edges);

        return new FlowView { Level = FlowLevel.Features, FocusLabel = g.ScopedName ?? "Features", Nodes = nodes, Edges = edges };
    }

    private static IReadOnlyList<string> Facts(FeatureMap map, string name)
    {
        // Why the feature exists, then why each of its files was claimed [P53].
        var facts = new List<string>();
        // Only the first provenance entry for the feature is used.
        var p = map.Provenance().FirstOrDefault(p => string.Equals(p.Feature, name, StringComparison.Ordinal));
        if (p is not null)
        {
            facts.Add(p.Summary());
        }
        // Files are ordered by evidence then path, and at most eight are listed, so a large
        // feature's card stays short.
        facts.AddRange(map.FilesOf(name)
            .OrderBy(kv => kv.Value.Evidence).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(8).Select(kv => Path.GetFileName(kv.Key) + " — " + kv.Value.Reason));
        return facts;
    }

    private static Dictionary<string, int> Layer(IReadOnlyList<string> names, IReadOnlyList<FlowEdge> edges)
    {
        var at = names.ToDictionary(n => n, _ => FirstFeatureLayer, StringComparer.Ordinal);
        var real = names.Where(n => !string.Equals(n, "Shared", StringComparison.Ordinal))
                        .ToDictionary(FocusId.ForFeature, n => n, StringComparer.Ordinal);
        // A fixed number of passes instead of a full topological sort: cycles between features
        // cannot loop forever, they just climb until the cap. With the constants 2 and 5 this is
        // three passes, enough to settle a chain of up to four features.
        for (var pass = FirstFeatureLayer; pass < LastFeatureLayer; pass++)
        {
            foreach (var e in edges)
            {
                if (!real.TryGetValue(e.SourceId, out var from)
                    || !real.TryGetValue(e.TargetId, out var to)
                    || at[to] > at[from])
                {
                    continue;
                }
                // Example: from on 2 puts to on 3; from on 5 keeps to on 5, since the layer never
                // passes the last one.
                at[to] = Math.Min(at[from] + 1, LastFeatureLayer);
            }
        }
        if (at.ContainsKey("Shared"))
        {
            // Shared is excluded from real, so no edge moves it; it is pinned here regardless of
            // its edges.
            at["Shared"] = LastFeatureLayer;
        }
        return at;
    }

    /// <summary>
    /// Draws the user with an edge to each card the outside reaches: the <c>infra:api</c>
    /// boundary, and the features owning controllers, components, entries or routing.
    /// Without any such card on the level no user is drawn.
    /// </summary>
    private static void AddUser(
        FlowGraph g,
        Dictionary<string, IReadOnlyList<string>> featuresOf,
        List<FlowNode> nodes,
        List<FlowEdge> edges)
    {
        var callers = new[] { SymbolRole.Controller, SymbolRole.Component, SymbolRole.Entry, SymbolRole.Routing };
        var targets = new List<string>();
        var api = nodes.FirstOrDefault(n => n.Kind == FlowNodeKind.Boundary && n.BoundaryKind == "infra:api");
        if (api is not null)
        {
            targets.Add(api.Id);
        }
        foreach (var c in g.Code)
        {
            if (callers.Contains(c.Role) && featuresOf.TryGetValue(c.Id, out var owns))
            {
                targets.AddRange(owns.Select(FocusId.ForFeature));
            }
        }
        var onCard = nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Targets must already be on a card; a feature owning a controller but absent from the
        // level adds no edge.
        var reaches = targets.Distinct(StringComparer.Ordinal).Where(onCard.Contains).ToList();
        if (reaches.Count == 0)
        {
            return;
        }
        // Insertion at the front puts the user first in both lists; the edges come out in reverse
        // order of reaches.
        nodes.Insert(0, new FlowNode { Id = "user", Label = "User", Kind = FlowNodeKind.User, Layer = 0 });
        foreach (var t in reaches)
        {
            edges.Insert(0, new FlowEdge { SourceId = "user", TargetId = t });
        }
    }
}
