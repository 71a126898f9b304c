using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// The flow diagram as a view over the project map: one <see cref="ProjectFlow"/>, re-expressed
/// at a granularity.
/// </summary>
public sealed record FlowView
{
    /// <summary>Once this many nodes are placed, <see cref="Separated"/> starts no further lanes.</summary>
    private const int SeparatedNodeCap = 2500;

    public FlowLevel Level { get; init; } = FlowLevel.Apps;
    public string FocusLabel { get; init; } = string.Empty;

    public IReadOnlyList<FlowNode> Nodes { get; init; } = Array.Empty<FlowNode>();
    public IReadOnlyList<FlowEdge> Edges { get; init; } = Array.Empty<FlowEdge>();
    public int BandCount { get; init; }

    public bool IsSeparable => Level != FlowLevel.Apps;

    /// <summary>
    /// "Separated" in this product: the edges are grouped by the role of the calling node and the
    /// node they call, and every group gets a lane of its own — the callers in column 0, the
    /// called node in column 1 and what that node calls in turn in column 2. Groups are ordered
    /// by the layer of their role, then by the label of the called node. Nodes that no group
    /// placed are gathered in one last lane, so none of them is lost.
    /// </summary>
    public FlowView Separated()
    {
        if (Level == FlowLevel.Apps)
        {
            return this;
        }

        // Duplicate ids keep the first node, so every later lookup by id resolves to one node.
        var byId = Nodes.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Self-loops and edges whose ends are not in the node list are dropped, so every edge left
        // can be looked up in byId.
        var edges = Edges.Where(e => e.SourceId != e.TargetId && byId.ContainsKey(e.SourceId) && byId.ContainsKey(e.TargetId))
            .ToList();
        var bySource = edges.GroupBy(e => e.SourceId).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // A target called from two roles gets two lanes, one per role, each holding only the
        // callers of that role.
        var groups = edges
            .GroupBy(e => (Role: CategoryOf(byId[e.SourceId]), e.TargetId))
            .OrderBy(g => CategoryRank(g.Key.Role))
            .ThenBy(g => byId[g.Key.TargetId].Label, StringComparer.Ordinal)
            .ToList();

        var nodes = new List<FlowNode>();
        var splitEdges = new List<FlowEdge>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        var lane = 0;

        foreach (var group in groups)
        {
            // The cap is checked only before a lane starts, so the last lane can push past it.
            // Nodes of the groups skipped here fall through to the orphan lane.
            if (nodes.Count >= SeparatedNodeCap)
            {
                break;
            }

            // Lanes count from 1 because Bands ignores lane 0.
            var landing = ++lane;
            var callers = group.Select(e => e.SourceId).Distinct(StringComparer.Ordinal).ToList();
            var outgoing = bySource.GetValueOrDefault(group.Key.TargetId) ?? new List<FlowEdge>();
            // Callers and the target are already placed in this lane. Placing them again would add
            // a second node with the same lane id.
            var column = outgoing.Select(e => e.TargetId)
                .Where(t => t != group.Key.TargetId && !callers.Contains(t, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var id = new Dictionary<string, string>(StringComparer.Ordinal);
            // Because of the lane prefix, the same node placed in three lanes yields three
            // distinct nodes. The id map is per lane, while used records original ids across all
            // lanes.
            void Place(string original, int layer)
            {
                var to = LaneId(landing, original);
                id[original] = to;
                used.Add(original);
                nodes.Add(byId[original] with { Id = to, Lane = landing, Layer = layer });
            }

            foreach (var caller in callers)
            {
                Place(caller, 0);
            }

            Place(group.Key.TargetId, 1);
            foreach (var downstream in column)
            {
                Place(downstream, 2);
            }

            foreach (var e in group)
            {
                splitEdges.Add(e with { SourceId = id[e.SourceId], TargetId = id[group.Key.TargetId] });
            }

            foreach (var e in outgoing)
            {
                // The map also holds the callers, so an edge from the target back to one of its
                // callers is kept and points into column 0.
                if (id.TryGetValue(e.TargetId, out var to))
                {
                    splitEdges.Add(e with { SourceId = id[group.Key.TargetId], TargetId = to });
                }
            }
        }

        // Collected, not dropped: a node no group reached (a queue consumer, a cron entry no
        // dependent walked into) still belongs to the subject and gets a lane of its own.
        var orphans = Nodes.Where(n => !used.Contains(n.Id)).ToList();
        if (orphans.Count > 0)
        {
            var landing = ++lane;
            // Orphans keep their original order only by label. They all sit in column 0 of one
            // lane, with no edges.
            foreach (var n in orphans.OrderBy(n => n.Label, StringComparer.Ordinal))
            {
                nodes.Add(n with { Id = LaneId(landing, n.Id), Lane = landing, Layer = 0 });
            }
        }

        var view = this with { Nodes = nodes, Edges = splitEdges };
        // The band count is taken from the new nodes, not from this view's.
        return view with { BandCount = view.Bands.Count };
    }

    /// <summary>
    /// Two lanes built from the same node would otherwise mint the same id. The lane tag is
    /// removed again by <see cref="StripLane"/>.
    /// </summary>
    public static string LaneId(int lane, string id) => $"{lane}#{id}";

    public static string StripLane(string id)
    {
        // The tag is removed only when the text before the first '#' is a non-empty run of digits.
        // For example, "3#svc" becomes "svc", while "#svc" and "a#svc" are returned unchanged.
        var cut = id.IndexOf('#');
        return cut > 0 && id[..cut].All(char.IsAsciiDigit) ? id[(cut + 1)..] : id;
    }

    /// <summary>
    /// The distinct lanes of the view, in ascending order. Lane 0 is never a band.
    /// </summary>
    public IReadOnlyList<int> Bands => Nodes.Where(n => n.Lane > 0).Select(n => n.Lane).Distinct().Order().ToList();

    /// <summary>
    /// One lane held in a view of its own: the nodes of that lane and the edges between them.
    /// </summary>
    public FlowView Band(int lane)
    {
        // Edges leaving the lane are dropped. Since the separated view never links lanes, a band
        // keeps all of its edges.
        var nodes = Nodes.Where(n => n.Lane == lane).ToList();
        var ids = nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        return this with { Nodes = nodes, Edges = Edges.Where(e => ids.Contains(e.SourceId) && ids.Contains(e.TargetId)).ToList() };
    }

    /// <summary>
    /// The style of a node: a fixed style for the user, an application or a feature, the boundary's
    /// own kind for a boundary, and otherwise the style of the node's role.
    /// </summary>
    public static string StyleKindOf(FlowNode n) => n.Kind switch
    {
        FlowNodeKind.User => "flow:user",
        FlowNodeKind.App => AppCategory,
        FlowNodeKind.Feature => FeatureCategory,
        FlowNodeKind.Boundary => n.BoundaryKind!,
        _ => NodeStyleCatalog.KindOf(n.Role),
    };

    /// <summary>
    /// The node's detail line; a cluster, an application or a feature without one falls back to
    /// its file count.
    /// </summary>
    private static string DetailOf(FlowNode n) =>
        n.Detail ?? n.Kind switch
        {
            FlowNodeKind.RoleCluster or FlowNodeKind.App or FlowNodeKind.Feature => n.Count == 1 ? $"{n.Count} file" : $"{n.Count} files",
            _ => string.Empty,
        };

    /// <summary>
    /// The flow diagram ships as the same <see cref="RelationshipGraph"/> the renderer already
    /// draws, as a whole-project graph with an empty focus node.
    /// </summary>
    public RelationshipGraph ToGraph()
    {
        var nodes = Nodes.Select(n => new RelNode
        {
            Id = n.Id,
            Name = n.Label,
            Kind = StyleKindOf(n),
            Role = n.Role,
            RoleEvidence = n.RoleEvidence,
            RoleReason = n.RoleReason,
            Layer = n.Layer,
            Lane = n.Lane,
            File = n.File,
            Line = n.Line,
            Detail = DetailOf(n),
            Facts = n.Facts,
            Technologies = n.Technologies,
            Structure = n.Structure,
            IsFocus = n.IsSubject,
        }).ToList();

        var edges = Edges.Select(e => new RelEdge
        {
            SourceId = e.SourceId,
            TargetId = e.TargetId,
            Kind = NorlaRix.Core.Relationships.Boundaries.BoundaryCatalog.IsBoundaryId(StripLane(e.TargetId))
                ? RelationKind.Touches
                : RelationKind.UsesType,
            Label = e.Label,
        }).ToList();

        return new RelationshipGraph
        {
            Focus = new RelNode { Id = string.Empty, Name = string.Empty, Kind = "Unknown" },
            Nodes = nodes,
            Edges = edges,
            WholeProject = true,
        };
    }

    /// <summary>
    /// The category a node is grouped under: the boundary's kind, a fixed category for an
    /// application or a feature, and otherwise the name of its role.
    /// </summary>
    private static string CategoryOf(FlowNode n) =>
        n.Kind switch
        {
            FlowNodeKind.Boundary => n.BoundaryKind!,
            FlowNodeKind.App => AppCategory,
            FlowNodeKind.Feature => FeatureCategory,
            _ => n.Role.ToString(),
        };

    /// <summary>
    /// Applications and features share rank 2. Role names parse to their role's layer, and anything
    /// else is treated as a boundary kind.
    /// </summary>
    private static int CategoryRank(string category) =>
        category is AppCategory or FeatureCategory ? 2 :
        Enum.TryParse<SymbolRole>(category, out var role) ? ProjectFlow.LayerOfRole(role) :
        ProjectFlow.LayerOfBoundary(category);

    internal const string FeatureCategory = "flow:feature";

    private const string AppCategory = "flow:app";
}
