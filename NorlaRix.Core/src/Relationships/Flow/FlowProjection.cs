using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Boundaries;
using NorlaRix.Core.Relationships.Graph;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Relationships.Flow;

/// <summary>The label a flow edge carries for its relation kind; empty for any other kind.</summary>
internal static class FlowEdgeLabel
{
    /// <summary>
    /// ExternalCalls and any kinds added later map to an empty label. Callers should treat an empty
    /// label as "no label", not as a name.
    /// </summary>
    public static string For(RelationKind k) => k switch
    {
        RelationKind.Calls => "calls",
        RelationKind.UsesType => "uses",
        RelationKind.InheritsFrom => "is-a",
        RelationKind.Touches => "touches",
        _ => string.Empty,
    };
}

/// <summary>
/// The SCOPE for a flow narration: the code nodes, the boundary nodes, and every edge between them.
/// Symbols and boundaries only — no files, namespaces, types or packages.
///
/// The <b>head</b> scopes the shape: <see cref="ScopedTo"/> is <see langword="null"/> on the whole
/// connected app (the Brief) and names one container on a focused render — then the code shown is
/// that container's plus the boundaries its edges reach, and the code links it holds that get dropped
/// come back <see cref="Boundaries"/>-free in <see cref="SeveredOut"/>/<see cref="SeveredIn"/>, each
/// stubbed to its OWN app.
/// </summary>
internal sealed class FlowGraph
{
    /// <summary>The far-app name for a severed link whose other end belongs to no app.</summary>
    public const string SharedCodeLabel = "shared code";

    public IReadOnlyList<RelNode> Code { get; }
    public IReadOnlyList<RelNode> Boundaries { get; }
    public IReadOnlyList<RelEdge> Edges { get; }
    public IReadOnlyDictionary<string, RelNode> ById { get; }

    /// <summary>The repo's app boundaries and inter-app contracts — empty when the repo holds fewer
    /// than two apps, which is the overview-or-drill-in trigger.</summary>
    public AppSet Apps { get; }

    /// <summary>The container this graph is scoped to, or <see langword="null"/> for the whole app.
    /// <see cref="ScopeTo"/> returns <see langword="null"/> for a key that is not one of
    /// <see cref="Apps"/>.</summary>
    public string? ScopedTo { get; }

    /// <summary>The domain name the graph was built with, carried across a scoped render.</summary>
    public string? DomainName { get; }

    /// <summary>The scoped app's <em>display</em> name. A build artefact names its project by
    /// filename (<c>Service.csproj</c>) while the graph's namespaces spell the product — the
    /// rendered scope banner and chip must read as the product. Unknown scope → the raw key.</summary>
    public string? ScopedName
        => ScopedTo is { } scope ? Apps.ByKey(scope)?.Name ?? scope : null;

    /// <summary>The app's DECLARED vocabulary — its named orchestration seams with their detectable
    /// evidence. Empty unless one is declared: an empty one must draw NO section rather than render
    /// "we found nothing".</summary>
    public FeatureMap Features { get; }

    /// <summary>The declared vocabulary is non-empty.</summary>
    public bool HasFeatures => !Features.IsEmpty;

    /// <summary>The repo holds more than one app, so the Brief is the multi-app overview rather than
    /// a single app's picture (and drill-in requests against it resolve).</summary>
    public bool IsMultiApp => ScopedTo is null && Apps.Count >= 2;

    /// <summary>Code links dropped by the scope, from an OUTGOING / INCOMING edge.</summary>
    public IReadOnlyList<SeveredLink> SeveredOut { get; } = [];

    public IReadOnlyList<SeveredLink> SeveredIn { get; } = [];

    private FlowGraph(
        IReadOnlyList<RelNode> code, IReadOnlyList<RelNode> boundaries, IReadOnlyList<RelEdge> edges,
        AppSet apps, string? scopedTo = null,
        IReadOnlyList<SeveredLink>? severedOut = null, IReadOnlyList<SeveredLink>? severedIn = null,
        string? domainName = null, FeatureMap? features = null)
    {
        Code = code;
        Boundaries = boundaries;
        Edges = edges;
        Apps = apps;
        ScopedTo = scopedTo;
        DomainName = domainName;
        Features = features ?? FeatureMap.Empty;
        SeveredOut = severedOut ?? [];
        SeveredIn = severedIn ?? [];
        // If the same id appears more than once, the first node is kept. Code nodes come before
        // boundaries in the concatenation, so a code node wins over a boundary with the same id.
        ById = Code.Concat(boundaries)
           .GroupBy(n => n.Id)            // the model can hold one id in two fragments of a partial type
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Nodes of kind "external" are dropped completely. They are neither code nor boundary, so
    /// their edges point at ids that ById does not hold.
    /// </summary>
    public static FlowGraph From(RelationshipGraph graph, AppSet? apps = null, string? domainName = null, FeatureMap? features = null) =>
        new(graph.Nodes.Where(n => !IsBoundary(n) && n.Kind != "external").ToList(),
            graph.Nodes.Where(IsBoundary).ToList(),
            graph.Edges,
            apps ?? AppSet.Empty,
            domainName: domainName,
            features: features);

    /// <summary>The same picture scoped to ONE container's code and the boundaries that code reaches.
    /// Code edges the head drops come back as <see cref="SeveredOut"/>/<see cref="SeveredIn"/>, each
    /// tagged with its other end's app — so a focused render can show WHERE the severed link goes
    /// rather than losing it. <see langword="null"/> when no container has that key.</summary>
    public FlowGraph? ScopeTo(string containerKey)
    {
        // A key that is not one of the apps gives null. This also always happens on Empty, which
        // has no apps.
        if (Apps.ByKey(containerKey) is null) return null;

        // A container OWNS a node by its file — the class's own file, not the interface it
        // implements from another project.
        var own = Code.Where(n => Apps.AppOf(n.File) == containerKey).ToList();
        var ownIds = own.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);

        // The boundaries those files reach.
        var boundaryIds = Boundaries.Select(b => b.Id).ToHashSet(StringComparer.Ordinal);
        var touched = new HashSet<string>(StringComparer.Ordinal);

        // The check runs in both directions, so a boundary counts as touched whether the edge goes
        // into it or out of it.
        foreach (var e in Edges)
        {
            if (ownIds.Contains(e.SourceId) && boundaryIds.Contains(e.TargetId)) touched.Add(e.TargetId);
            if (ownIds.Contains(e.TargetId) && boundaryIds.Contains(e.SourceId)) touched.Add(e.SourceId);
        }

        // Every BOUNDARY the container touches stays in scope, and so does every entry boundary
        // (one that reaches into the app).
        var boundaries = Boundaries.Where(b => touched.Contains(b.Id) || IsEntryBoundary(b.Kind)).ToList();
        var ids = own.Select(n => n.Id).Concat(boundaries.Select(b => b.Id)).ToHashSet(StringComparer.Ordinal);

        // Links to code that belongs to no app are grouped under this one name.
        const string shared = SharedCodeLabel;
        // These are sets, so many edges between one kept node and one far app become a single
        // stub.
        var severedOut = new HashSet<SeveredLink>();
        var severedIn = new HashSet<SeveredLink>();

        foreach (var e in Edges)
        {
            var fromOwn = ownIds.Contains(e.SourceId);
            var toOwn   = ownIds.Contains(e.TargetId);
            if (fromOwn == toOwn) continue;               // both in (kept by edge filter) or both out

            var otherId = fromOwn ? e.TargetId : e.SourceId;
            if (boundaryIds.Contains(otherId)) continue;  // a boundary link — not a severed code link
            // The far end must be a known code node. Edges to dropped "external" nodes are skipped
            // here.
            if (!ById.TryGetValue(otherId, out var other)) continue;

            var app = Apps.AppOf(other.File);
            // This skips a node in the same container that was not in own. That can happen when
            // the first node for an id is kept from a different file.
            if (app == containerKey) continue;             // same container, different file
            (fromOwn ? severedOut : severedIn).Add(new(app ?? shared, fromOwn ? e.SourceId : e.TargetId));
        }

        // The kept edges are those with both ends in own code or kept boundaries. Severed lists
        // are sorted so renders are stable.
        return new FlowGraph(
            own, boundaries,
            Edges.Where(e => ids.Contains(e.SourceId) && ids.Contains(e.TargetId)).ToList(),
            Apps, containerKey,
            severedOut.OrderBy(x => x.FarApp, StringComparer.Ordinal)
                      .ThenBy(x => x.KeptId, StringComparer.Ordinal).ToList(),
            severedIn.OrderBy(x => x.FarApp, StringComparer.Ordinal)
                      .ThenBy(x => x.KeptId, StringComparer.Ordinal).ToList(),
            DomainName,
            Features);
    }

    public static FlowNode Boundary(RelNode b) => new()
    {
        Id = b.Id, Label = b.Name, Kind = FlowNodeKind.Boundary, BoundaryKind = b.Kind,
        Layer = Relationships.Boundaries.BoundaryCatalog.LayerOf(b.Kind),
        Facts = b.Facts, Technologies = b.Technologies,
    };

    /// <summary>
    /// Boundary-ness is decided by the node's kind string, not by its id.
    /// </summary>
    public static bool IsBoundary(RelNode n) => Relationships.Boundaries.BoundaryCatalog.IsBoundaryId(n.Kind);

    /// <summary>The cluster a code node belongs to is its ROLE — every rendered diagram groups the
    /// picture by role subgraph, so a project's diagrams agree on what each part is.</summary>
    public static string ClusterId(SymbolRole r) => NodeStyleCatalog.KindOf(r);

    /// <summary>A boundary that REACHES INTO the app (processes/serves; its edge is drawn inbound)
    /// regardless of how many symbols touch it.</summary>
    public static bool IsEntryBoundary(string kind) => BoundaryCatalog.IsEntry(kind);
}
