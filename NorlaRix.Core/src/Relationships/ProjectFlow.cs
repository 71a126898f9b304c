using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Boundaries;
using NorlaRix.Core.Relationships.Flow;
using NorlaRix.Core.Relationships.Flow.Views;
using NorlaRix.Core.Relationships.Roles;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// The assembled project lens: apps, role clusters, boundaries and features
/// over one relationship graph. Focus hops: app → role → Files → symbol.
/// </summary>
public sealed class ProjectFlow
{
    private readonly FlowGraph _graph;

    public const string RoleFilesPrefix = "files:role:";

    private ProjectFlow(FlowGraph graph) => _graph = graph;

    /// <summary>Builds a project lens from any relationship graph.</summary>
    public static ProjectFlow From(
        RelationshipGraph graph,
        ContainerSet? containers = null,
        StackReport? stack = null,
        string? domainName = null,
        FeatureMap? features = null) =>
        new(FlowGraph.From(
            graph,
            containers is null ? null : AppSet.From(containers, stack),
            domainName,
            features));

    /// <summary>True when more than one app is declared (apps level is different).</summary>
    public bool IsMultiApp => _graph.IsMultiApp;

    public bool HasFeatures  => _graph.HasFeatures;
    public IReadOnlyList<string> FeatureNames => _graph.Features.Features;

    /// <summary>
    /// Drill one app into its own lens — the same split the Architecture pane
    /// does per app. Null when the key matches no declared app.
    /// </summary>
    public ProjectFlow? ForApp(string containerKey) =>
        _graph.ScopeTo(containerKey) is { } scoped ? new ProjectFlow(scoped) : null;

    /// <summary>
    /// The cluster map for a focus: Overview for whole-project, app hops when
    /// apps are declared, otherwise the role layer. Role click → Files.
    /// </summary>
    public FlowView View(string? focusId)
    {
        // An app focus over a graph with no code symbols has no clusters to show, so it falls back
        // to Overview.
        if (FocusId.IsOverview(focusId) || (FocusId.IsApp(focusId) && _graph.Code.Count == 0))
            return OverviewView.Build(_graph);

        string? focus = focusId;
        // With one app or none, the Apps shelf has nothing to pick between, so it shows that app's
        // clusters instead.
        if (FocusId.IsApps(focus))
            return _graph.IsMultiApp ? AppsView.Build(_graph) : AppClustersView.Build(_graph, NoExpansion);

        // A specific app key is tested before the generic app focus, so the view is scoped to that
        // app.
        if (FocusId.TryApp(focus, out var app))
        {
            var scoped = _graph.ScopeTo(app);
            // An unknown key still returns an App-level view whose label names the key, never
            // null.
            if (scoped is null)
                return new FlowView { Level = FlowLevel.App, FocusLabel = $"Unknown app: {app}" };
            return AppClustersView.Build(scoped, NoExpansion);
        }

        if (FocusId.IsApp(focus))
            return AppClustersView.Build(_graph, NoExpansion);

        if (FocusId.IsFeatures(focus))
            return _graph.HasFeatures ? FeaturesView.Build(_graph) : AppClustersView.Build(_graph, NoExpansion);

        if (FocusId.TryFeature(focus, out var platformFeature))
            return FeatureFocusView.Build(_graph, platformFeature);

        // A Files token opens the role's full internal graph instead of its cluster map.
        if (FocusId.TryRoleFiles(focus, out var fileRole))
            return ConnectedView.RoleGraph(_graph, fileRole);
        if (FocusId.IsRole(focus))
            return FocusClustersView.Build(_graph, focus!, NoExpansion);
        if (FocusId.IsBoundary(focus))
            return FocusClustersView.Build(_graph, focus!, NoExpansion);
        // A user focus shows the whole graph, unscoped.
        if (FocusId.IsUser(focus))
            return ConnectedView.WholeGraph(_graph); // everyone's lens shows everything
        // Overview leads into apps, which lead into clusters — nothing lands
        // on the whole system from a generic focus.
        return OverviewView.Build(_graph);
    }

    /// <summary>Architecture-mode view of the app layer (same split as the symbol map).</summary>
    public FlowView AppView(IReadOnlySet<SymbolRole> expanded) =>
        AppClustersView.Build(_graph, expanded);

    /// <summary>Architecture-mode clusters for a role/app/feature focus (never the symbol map).</summary>
    public FlowView FocusView(string? focusId, IReadOnlySet<SymbolRole> expanded) =>
        FocusClustersView.Build(_graph, focusId, expanded);

    /// <summary>The focus token for a cluster's full internal graph.</summary>
    public static string RoleFilesFocus(SymbolRole role) => FocusId.ForRoleFiles(role);

    /// <summary>
    /// The path how the user got here — always leads back to Overview, then the
    /// route they followed: app, cluster role, then the focus itself.
    /// </summary>
    public static IReadOnlyList<FlowStep> Crumbs(string? focus) =>
        Crumbs(focus, app: null);

    /// <summary>
    /// Same path when the user opened that thing through an app — so the chain
    /// reads Overview · Apps · app before the focus itself.
    /// </summary>
    public static IReadOnlyList<FlowStep> Crumbs(string? focus, AppCrumb? app)
    {
        // Every trail starts at Overview, whose focus id is null.
        var steps = new List<FlowStep> { new("Overview", null) };
        if (FocusId.IsOverview(focus))
        {
            // Overview at system scope has no shelf. At drilled scope it doubles
            // as the app's home, so keep the Apps → name breadcrumb.
            if (app is { } overviewApp)
            {
                steps.Add(new("Apps", "apps"));
                steps.Add(new(overviewApp.Label, FocusId.ForApp(overviewApp.ContainerKey)));
            }
            return steps;
        }

        // A drilled app always reads Apps · app label before anything deeper, except on the Apps
        // shelf itself.
        if (app is { } a)
        {
            steps.Add(new("Apps", "apps"));
            if (FocusId.IsApps(focus)) return steps; // the app-picker list shelf
            steps.Add(new(a.Label, FocusId.ForApp(a.ContainerKey)));
        }
        else if (FocusId.IsApps(focus))
        {
            steps.Add(new("Apps", "apps"));
            return steps;
        }
        else if (!IsFeatureFocus(focus))
            steps.Add(new("App", "app"));

        // An app focus ends at the app crumbs; there is no deeper step to add.
        if (FocusId.IsAnyApp(focus)) return steps;

        // Feature trails skip the App crumb and go Features, then the feature key when one is
        // named.
        if (IsFeatureFocus(focus))
        {
            steps.Add(new("Features", "features"));
            if (FocusId.TryFeature(focus, out var featureKey))
                steps.Add(new(featureKey, focus!));
            return steps;
        }

        // A Files trail gets two steps: the role's cluster, then Files, so the user can step back
        // to the cluster.
        if (FocusId.TryRoleFiles(focus, out var role))
        {
            steps.Add(new(ClusterLabel(role), FlowGraph.ClusterId(role)));
            steps.Add(new("Files", focus!));
        }
        else if (FocusId.TryRole(focus, out var clickedRole))
            steps.Add(new(ClusterLabel(clickedRole), focus!));
        else if (FocusId.IsBoundary(focus))
            steps.Add(new(BoundaryCatalog.NameOf(focus!), focus!));
        else if (FocusId.IsUser(focus))
            steps.Add(new("All", focus!));

        return steps;
    }

    /// <summary>Cluster card label — the same catalog the edges and focus use.</summary>
    public static string ClusterLabel(SymbolRole r) => RoleCatalog.Label(r);

    /// <summary>
    /// This covers both the Features shelf and a single feature focus.
    /// </summary>
    private static bool IsFeatureFocus(string? focus) =>
        FocusId.IsFeatures(focus) || FocusId.TryFeature(focus, out _);

    internal static int LayerOfRole(SymbolRole r) => RoleCatalog.Layer(r);
    internal static int LayerOfBoundary(string kind) => BoundaryCatalog.LayerOf(kind);

    /// <summary>
    /// One shared empty set means no role is expanded. Views receive it read-only and must not
    /// change it.
    /// </summary>
    private static readonly IReadOnlySet<SymbolRole> NoExpansion = new HashSet<SymbolRole>();
}
