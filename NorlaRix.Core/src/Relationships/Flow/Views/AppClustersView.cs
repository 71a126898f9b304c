using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Roles;

namespace NorlaRix.Core.Relationships.Flow.Views;

internal static class AppClustersView
{
    public static FlowView Build(FlowGraph g, IReadOnlySet<SymbolRole> expanded)
    {
        // Roles with no code get no cluster box, so Cut finds no cluster for them and yields
        // nothing.
        var byRole = g.Code.GroupBy(c => c.Role).ToDictionary(gr => gr.Key, gr => gr.ToList());
        var nodes = new List<FlowNode>();
        var edges = new List<FlowEdge>();

        var platform = g.Boundaries.FirstOrDefault(b => b.Kind == "infra:platform"); // the coarse platform box, when present
        // The user node appears only when there is something for it to enter: a controller or
        // component, an entry boundary, or the platform.
        if (g.Code.Any(c => c.Role is SymbolRole.Controller or SymbolRole.Component)
            || g.Boundaries.Any(b => FlowGraph.IsEntryBoundary(b.Kind) || b.Kind == "infra:platform"))
            nodes.Add(new FlowNode { Id = "user", Label = "User", Kind = FlowNodeKind.User, Layer = 0 });

        foreach (var (role, members) in byRole)
        {
            if (expanded.Contains(role))
            {
                foreach (var c in members)
                    nodes.Add(new FlowNode { Id = c.Id, Label = c.Name, Kind = FlowNodeKind.Member, Role = role,
                                             Layer = RoleCatalog.Layer(role), File = c.File, Line = c.Line, CanDrill = true });
            }
            else
                nodes.Add(new FlowNode { Id = FlowGraph.ClusterId(role), Label = RoleCatalog.Label(role),
                                         Kind = FlowNodeKind.RoleCluster, Role = role, Count = members.Count,
                                         Layer = RoleCatalog.Layer(role), CanDrill = true });
        }

        foreach (var b in g.Boundaries.Where(b => b.Kind != "infra:ui"))
        {
            var abs = FlowGraph.Boundary(b);
            // the platform box sits at layer 1, right under the user
            nodes.Add(b.Kind == "infra:platform" ? abs with { Layer = 1 } : abs);
        }

        // edges at the current grain — collapse underlying refs to their flow node
        string? Efv(string underlyingId) // underlying (real) id → current-grain flow node id; null when not flow-level (ui)
        {
            if (!g.ById.TryGetValue(underlyingId, out var u)) return null;
            // A boundary maps to its own id, except the ui boundary, which has no node on this
            // map.
            if (FlowGraph.IsBoundary(u)) return u.Kind != "infra:ui" ? u.Id : null;
            // A collapsed role's member resolves to its cluster id, so edges between collapsed
            // roles become cluster-to-cluster edges.
            return !expanded.Contains(u.Role) ? FlowGraph.ClusterId(u.Role) : u.Id;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in g.Edges)
        {
            var s = Efv(e.SourceId); if (s == null) continue;
            var t = Efv(e.TargetId);
            // A null source drops the edge before the target is resolved; self-loops, produced
            // when both ends collapse into the same cluster, and repeated source|target pairs are
            // skipped so each pair draws once.
            if (t == null || s == t || !seen.Add(s + "|" + t)) continue;
            // page/job reach the platform implicitly (they have no node to hang an edge off); user → platform stays
            if (platform != null && t == "infra:platform") continue;
            edges.Add(new FlowEdge { SourceId = s, TargetId = t });
        }

        var incoming = edges.Select(e => e.TargetId).ToHashSet(StringComparer.Ordinal); // nodes something already reaches
        if (nodes.Any(n => n.Kind == FlowNodeKind.User))
        {
            if (platform != null)
            {
                // Each Insert(0, ...) puts the edge at the front, so user and platform edges end
                // up ahead of the code edges, in reverse order of insertion.
                edges.Insert(0, new FlowEdge { SourceId = "user", TargetId = platform.Id, Label = "uses" });
                // entry injects into the app code at the cut points — components and controllers
                foreach (var role in new[] { SymbolRole.Component, SymbolRole.Controller })
                    foreach (var cut in Cut(role))
                        edges.Insert(0, new FlowEdge { SourceId = platform.Id, TargetId = cut });
            }
            else
            {
                // no platform: keep the old shape — the api layer before the first component
                var targets = new List<string>();
                var api = nodes.FirstOrDefault(n => n.Kind == FlowNodeKind.Boundary && n.BoundaryKind == "infra:api");
                if (api != null) targets.Add(api.Id);

                var components = Cut(SymbolRole.Component).ToList();
                targets.AddRange(components);
                // Controllers are a fallback target only when there is neither an api boundary nor
                // any component node; otherwise the user reaches the api and the components.
                if (api == null && components.Count == 0) targets.AddRange(Cut(SymbolRole.Controller));
                foreach (var t in targets.Distinct(StringComparer.Ordinal))
                    edges.Insert(0, new FlowEdge { SourceId = "user", TargetId = t });
            }
        }

        // ── what this app links, absorbed into two stubs: calls in and calls out ──
        // Each stub holds every other app as-is; the exact list is on the node's detail panel.
        AddSeveredMarkers(g, nodes, edges, Efv);

        return new FlowView { Level = FlowLevel.App, FocusLabel = g.ScopedName ?? "App", Nodes = nodes, Edges = edges };

        // the entry points for a role: its members nothing reaches yet when expanded on the map,
        // else that role's single cluster box on a collapsed map
        IEnumerable<string> Cut(SymbolRole role)
        {
            if (expanded.Contains(role))
            {
                var members = byRole.GetValueOrDefault(role, new List<RelNode>());
                // Cut runs after incoming is built from the code edges only, so an expanded role's
                // entry points are the members no code edge reaches; if every member is reached,
                // all members become targets.
                var cuts = members.Where(m => !incoming.Contains(m.Id)).Select(m => m.Id).ToList(); // else the whole layer
                return cuts.Count > 0 ? cuts : members.Select(m => m.Id);
            }
            var cluster = nodes.FirstOrDefault(n => n.Kind == FlowNodeKind.RoleCluster && n.Role == role);
            return cluster != null ? new[] { cluster.Id } : Enumerable.Empty<string>();
        }
    }

    /// <summary>Two leaf stubs absorb everything this app links: each lists EVERY app it
    /// calls out into / is called from in its facts, for the detail panel to show whole.
    /// The reaching edge lands on the app-cluster box the traffic was reached at.</summary>
    private static void AddSeveredMarkers(FlowGraph g, List<FlowNode> nodes, List<FlowEdge> edges, Func<string, string?> flowId)
    {
        void Add(IReadOnlyList<SeveredLink> cut, string id, int layer, bool inbound)
        {
            if (cut.Count == 0) return;
            // the reserved bucket is the shared boundary layer; an app without a known
            // name falls back to its key
            string Label(SeveredLink c) => c.FarApp == "shared code"
                ? "shared code"
                : g.Apps.ByKey(c.FarApp)?.Name ?? c.FarApp;
            // "named apps" + one "shared code", with + joins and a count once there are 2+
            var others = cut.Select(Label).Distinct(StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal).ToList();
            var named = others.Where(a => a != "shared code").ToList();
            // A count mismatch means the shared code bucket was among the distinct labels; for
            // example, labels A, B and shared code give "2 other apps + shared code".
            var mixed = named.Count != others.Count;
            var label = named.Count switch
            {
                0 => "shared code",
                1 => mixed ? named[0] + " + shared code" : named[0],
                _ => mixed ? $"{named.Count} other apps + shared code" : $"{named.Count} other apps",
            };
            nodes.Add(new FlowNode { Id = id, Label = label, Kind = FlowNodeKind.App, Layer = layer, CanDrill = false,
                                     Detail = inbound ? "calls in" : "calls out", Facts = others });
            // Links whose kept end has no flow node (ui or unknown ids) draw no edge, and links
            // landing on the same flow node share one edge.
            foreach (var app in cut.Select(c => flowId(c.KeptId)).Where(p => p != null).Distinct(StringComparer.Ordinal).ToList())
                edges.Add(inbound ? new FlowEdge { SourceId = id, TargetId = app!, Label = "calls in" }
                                  : new FlowEdge { SourceId = app!, TargetId = id, Label = "calls out" });
        }
        // Inbound stub at layer 0 beside the user and outbound stub at layer 9; each is added only
        // when its list is non-empty.
        Add(g.SeveredIn, "apps:other:in", 0, inbound: true);
        Add(g.SeveredOut, "apps:other:out", 9, inbound: false);
    }
}
