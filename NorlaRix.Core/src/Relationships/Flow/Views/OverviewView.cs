using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Flow.Views;

/// <summary>
/// The top level: <b>User ⇢ platform ⇢ application</b>, with the app's other boundaries
/// beside it. The app is one node; its structure is behind the levels below via drill.
/// Without a platform it reads <b>User ⇢ App</b>, the user drawn only when there is an
/// entry; with no name at all, a neutral <c>App</c> stands in.
/// </summary>
internal static class OverviewView
{
    public static FlowView Build(FlowGraph g)
    {
        var platform = g.Boundaries.FirstOrDefault(b => b.Kind == "infra:platform");
        // A scoped view is named after its scope; otherwise App stands in.
        var appName = g.ScopedName ?? "App";
        // The domain name is a fact of the app only at the unscoped level.
        IReadOnlyList<string> appFacts = g.ScopedTo is null && g.DomainName is { Length: > 0 } d
            ? [d]
            : [];

        // The level label differs from the app card: unscoped reads Whole project, while the card
        // reads App.
        var scopedLabel = g.ScopedName ?? "Whole project";
        if (platform is not null)
        {
            var nodes = new List<FlowNode>
            {
                new()
                {
                    // Layer 2 is left free here; the app sits on 3, one past the platform on 1.
                    Id = "user", Label = "User", Kind = FlowNodeKind.User, Layer = 0
                },
                FlowGraph.Boundary(platform) with { Layer = 1 },
                new()
                {
                    Id = "app",
                    Label = appName,
                    Kind = FlowNodeKind.App,
                    Layer = 3,
                    CanDrill = g.Code.Count > 0,
                    Count = g.Code.Count,
                    Facts = appFacts
                }
            };
            var edges = new List<FlowEdge>
            {
                new() { SourceId = "user", TargetId = platform.Id, Label = "uses" },
                new() { SourceId = platform.Id, TargetId = "app", Label = "hosts" }
            };

            // Entry boundaries are left off this level; the user stands in for them.
            foreach (var b in g.Boundaries.Where(b => b.Kind != "infra:platform" && !FlowGraph.IsEntryBoundary(b.Kind)))
            {
                nodes.Add(FlowGraph.Boundary(b));
                edges.Add(new FlowEdge { SourceId = "app", TargetId = b.Id, Label = b.Name });
            }

            return new FlowView { Level = FlowLevel.Overview, FocusLabel = scopedLabel, Nodes = nodes, Edges = edges };
        }

        // No platform recognised: the app alone with its boundaries.
        var surface = g.Boundaries.Where(b => !FlowGraph.IsEntryBoundary(b.Kind)).ToList();
        // Without a platform, a controller or component also counts as an entry, so the user is
        // drawn for apps that serve requests or views.
        var hasEntry = g.Boundaries.Any(b => FlowGraph.IsEntryBoundary(b.Kind))
                       || g.Code.Any(c => c.Role is SymbolRole.Controller or SymbolRole.Component);
        var nodes2 = new List<FlowNode>();
        var edges2 = new List<FlowEdge>();
        if (hasEntry)
        {
            nodes2.Add(new FlowNode { Id = "user", Label = "User", Kind = FlowNodeKind.User, Layer = 0 });
            edges2.Add(new FlowEdge { SourceId = "user", TargetId = "app" });
        }
        nodes2.Add(new FlowNode
        {
            Id = "app",
            Label = appName,
            Kind = FlowNodeKind.App,
            Layer = 3,
            CanDrill = g.Code.Count > 0,
            Facts = appFacts,
            Count = g.Code.Count
        });
        foreach (var b in surface)
        {
            nodes2.Add(FlowGraph.Boundary(b));
            edges2.Add(new FlowEdge { SourceId = "app", TargetId = b.Id, Label = b.Name });
        }
        return new FlowView { Level = FlowLevel.Overview, FocusLabel = scopedLabel, Nodes = nodes2, Edges = edges2 };
    }
}
