using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Flow;

namespace NorlaRix.Core.Relationships.Flow.Views;

/// <summary>The top level of the hierarchy: the project's apps, the contracts between them (API
/// calls / events / CLI spawns) and the boundaries they reach. Entry boundaries are not drawn as
/// boundaries of their own.
///
/// <para>Layout follows the structure detection found. When an application platform
/// (<c>infra:platform</c>) is detected it runs along the top, users enter through it above, and
/// every app hangs directly beneath it. Without one, users enter through the entry apps, and
/// callees sit deeper than their callers. Where many apps all sit in one layer, they spread into
/// folder-grouped columns so big assemblies stay legible.</para></summary>
internal static class AppsView
{
    /// <summary>
    /// Apps occupy layers 2 to 5; layer 0 holds the user and layer 1 the platform, so the two never
    /// collide with an app.
    /// </summary>
    private const int FirstAppLayer = 2, LastAppLayer = 5;
    /// <summary>
    /// Folder columns apply only when there are more than this many apps, so 8 apps in one layer
    /// stay a single row.
    /// </summary>
    private const int AppColumnThreshold = 8;

    public static FlowView Build(FlowGraph g)
    {
        var apps = g.Apps;
        var nodes = new List<FlowNode>();
        var edges = new List<FlowEdge>();

        var platform = g.Boundaries.FirstOrDefault(b => b.Kind == "infra:platform");
        // Entry boundaries are dropped because the user node and its edges already show where
        // users enter.
        var boundaries = g.Boundaries.Where(b => b.Kind != "infra:platform" && !FlowGraph.IsEntryBoundary(b.Kind)).ToList();

        var (layer, folderColumns) = LayerApps(apps);
        var (tally, appByNodeId) = TallyApps(g, apps);
        var calledByAnotherApp = apps.Contracts.Select(c => c.To).ToHashSet(StringComparer.Ordinal);
        // An entry app has a controller or component and no app calls it; with a platform present
        // the platform is the way in, so none is chosen.
        var entryAppIds = platform is not null ? new HashSet<string>() : apps.All
            .Where(a => tally.GetValueOrDefault(a.Key).HasEntryRole && !calledByAnotherApp.Contains(a.Key))
            .Select(a => a.Key).ToHashSet(StringComparer.Ordinal);
        // When every entry-role app is called by another, as in a cycle, fall back to all
        // entry-role apps so users still reach something.
        if (platform is null && entryAppIds.Count == 0)
            entryAppIds = apps.All.Where(a => tally.GetValueOrDefault(a.Key).HasEntryRole)
                .Select(a => a.Key).ToHashSet(StringComparer.Ordinal);

        // The user node is added only when something can receive its edge, so a graph with no
        // entry leaves no dangling user.
        if (platform is not null || entryAppIds.Count > 0)
            nodes.Add(new FlowNode { Id = "user", Label = "User", Kind = FlowNodeKind.User, Layer = 0 });

        if (platform is not null)
        {
            nodes.Add(FlowGraph.Boundary(platform) with { Layer = 1 });
            edges.Add(new FlowEdge { SourceId = "user", TargetId = platform.Id, Label = "uses" });
        }

        foreach (var a in apps.All)
        {
            var id = FocusId.ForApp(a.Key);
            // Apps with no drawn code files get a zero count and cannot be drilled into.
            var drawn = tally.GetValueOrDefault(a.Key).Files;
            nodes.Add(new FlowNode
            {
                Id = id, Label = a.Name, Kind = FlowNodeKind.App,
                Layer = layer.GetValueOrDefault(a.Key, FirstAppLayer + 1), Count = drawn, CanDrill = drawn > 0,
                Facts = FactsFor(a, drawn, folderColumns),
            });

            // An application platform hosts all of its applications; without one, users reach the
            // entry apps directly.
            if (platform is not null) edges.Add(new FlowEdge { SourceId = platform.Id, TargetId = id, Label = "hosts" });
            else if (entryAppIds.Contains(a.Key)) edges.Add(new FlowEdge { SourceId = "user", TargetId = id, Label = "uses" });
        }

        foreach (var c in apps.Contracts)
        {
            var facts = c.Calls.Select(call => call.ToString()).ToList();
            // The truncation note travels with the listed calls so the edge shows that more calls
            // exist than are listed.
            if (c.Truncation is { } overflow) facts.Add(overflow);
            edges.Add(new FlowEdge
            {
                SourceId = FocusId.ForApp(c.From), TargetId = FocusId.ForApp(c.To),
                Label = c.Label, Facts = facts,
            });
        }

        foreach (var b in boundaries)
        {
            nodes.Add(FlowGraph.Boundary(b));
            foreach (var app in AppsTouching(g, appByNodeId, b.Id))
                edges.Add(new FlowEdge { SourceId = FocusId.ForApp(app), TargetId = b.Id, Label = b.Name });
        }

        return new FlowView { Level = FlowLevel.Apps, FocusLabel = "Apps", Nodes = nodes, Edges = edges };
    }

    private readonly record struct AppTally(int Files, bool HasEntryRole);

    /// <summary>The facts shown on an app card: why it is an app, its key, how many of its files are
    /// drawn, and whether the columns were grouped by folder.</summary>
    private static IReadOnlyList<string> FactsFor(NorlaRix.Core.Stacks.Containers.Container app, int drawn, bool groupedByFolder)
    {
        var facts = new List<string>(4)
        {
            app.Evidence == NorlaRix.Core.Stacks.Containers.ContainerEvidence.UserDefined
                ? "grouped by you" : app.Reason,
            app.Key,
        };
        // A partial count such as "120 of 150 files shown" appears only when fewer files are drawn
        // than the app holds.
        if (app.FileCount > drawn) facts.Add($"{drawn:N0} of {app.FileCount:N0} files shown");
        else if (app.FileCount > 0) facts.Add($"{app.FileCount:N0} files");
        if (groupedByFolder) facts.Add("columns grouped by folder");
        return facts;
    }

    /// <summary>Each app's layer: contract BFS from layer-2 roots, callees pushed deeper up to the last
    /// app layer. When more than <see cref="AppColumnThreshold"/> apps would all sit in one layer, they
    /// spread into folder-grouped columns.</summary>
    private static (Dictionary<string, int> Layer, bool FolderColumns) LayerApps(AppSet apps)
    {
        // Every app starts at layer 2; the BFS below only ever pushes an app deeper.
        var layer = apps.All.ToDictionary(a => a.Key, _ => FirstAppLayer, StringComparer.Ordinal);
        var outgoing = apps.Contracts.GroupBy(c => c.From, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(c => c.To).Distinct(StringComparer.Ordinal).ToList(), StringComparer.Ordinal);

        // A BFS runs from every app, so an app ends at its longest shortest-path depth from any
        // caller. For example, A calls B and B calls C, giving layers 2, 3 and 4.
        foreach (var start in apps.All.Select(a => a.Key))
        {
            // The per-start seen set lets cycles end and keeps a start from deepening itself
            // through a loop back to it.
            var seen = new HashSet<string>(StringComparer.Ordinal) { start };
            var frontier = new List<string> { start };
            // Depth stops at LastAppLayer, so any chain deeper than three hops is clamped to layer
            // 5.
            for (var depth = FirstAppLayer + 1; frontier.Count > 0 && depth <= LastAppLayer; depth++)
            {
                var next = new List<string>();
                foreach (var t in frontier.SelectMany(f => outgoing.GetValueOrDefault(f) ?? []))
                    if (seen.Add(t))
                    {
                        if (layer.TryGetValue(t, out var have) && have < depth) layer[t] = depth;
                        next.Add(t);
                    }
                frontier = next;
            }
        }

        var folderColumns = false;
        // This holds only when no contract moved any app, which means all apps share layer 2.
        if (apps.All.Count > AppColumnThreshold && layer.Values.Distinct().Count() == 1)
        {
            var groups = apps.All.GroupBy(a => DirGroup(a.Key), StringComparer.Ordinal).OrderBy(gr => gr.Key, StringComparer.Ordinal).ToList();
            // A single folder group would give one column again, so the layout stays unchanged.
            if (groups.Count > 1)
            {
                folderColumns = true;
                const int Cols = 4;
                for (var i = 0; i < groups.Count; i++)
                {
                    // Groups are sorted by folder and fill layers 2 to 5 round-robin; the fifth
                    // group wraps back to layer 2.
                    var col = FirstAppLayer + i % Cols;
                    foreach (var a in groups[i]) layer[a.Key] = col;
                }
            }
        }
        return (layer, folderColumns);
    }

    private static string DirGroup(string key)
    {
        var slash = key.LastIndexOf('/');
        // Keys with no slash, or with a slash only at the start, share the empty group.
        return slash > 0 ? key[..slash] : string.Empty;
    }

    /// <summary>Each app's code-file tally and the file-id → app-key map for boundary back-projection.
    /// The map is built over every code file, not just app members; files outside any app map to null.</summary>
    private static (Dictionary<string, AppTally> Tally, Dictionary<string, string> AppByNodeId) TallyApps(FlowGraph g, AppSet apps)
    {
        var tally = new Dictionary<string, AppTally>(StringComparer.Ordinal);
        var appByNodeId = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in g.Code)
        {
            var app = apps.AppOf(c.File);
            // Null entries are stored on purpose so that AppsTouching can look up any code id and
            // skip files outside apps.
            appByNodeId[c.Id] = app!;
            if (app is null) continue;
            var t = tally.GetValueOrDefault(app);
            tally[app] = new AppTally(t.Files + 1,
                t.HasEntryRole || c.Role is SymbolRole.Controller or SymbolRole.Component);
        }
        return (tally, appByNodeId);
    }

    /// <summary>
    /// The result is sorted and deduplicated, so each boundary gets at most one edge per app in a
    /// stable order.
    /// </summary>
    private static IEnumerable<string> AppsTouching(FlowGraph g, IReadOnlyDictionary<string, string> appByNodeId, string boundaryId) =>
        g.Edges.Where(e => e.TargetId == boundaryId)
               .Select(e => appByNodeId.GetValueOrDefault(e.SourceId))
               .Where(k => k is not null).Select(k => k!).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal);
}
