using System.Text.Json.Nodes;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Relationships.Flow;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Mcp.Payloads;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;
using static NorlaRix.Mcp.Protocol.SchemaBuilder;
using static NorlaRix.Mcp.Protocol.ToolJson;

namespace NorlaRix.Mcp.Tools;

/// <summary>
/// <c>get_relationships</c> + <c>get_project_flow</c> + <c>find_boundary_users</c> +
/// <c>get_node_palette</c> + <c>get_role_provenance</c> + <c>list_files_by_role</c> —
/// the desktop's Relationships page and its architecture map.
/// Owns the <i>graph</i> sizing rule: <c>get_relationships</c> probes before it serializes
/// and answers with a digest rather than a graph the client would reject.
/// </summary>
public sealed class GraphTools
{
    private readonly RepoSessionCache _repos;
    private readonly IRelationshipService _relationships;

    public GraphTools(RepoSessionCache repos, IRelationshipService relationships)
    {
        _repos = repos;
        _relationships = relationships;
    }

    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new ToolSpec("get_relationships",
            "Code-relationship neighbourhood for a symbol: what it calls / is called by (with control-flow conditions), " +
            "its base + derived types, container + members, and type usage. Returns typed nodes + edges.",
            Schema(new
            {
                path = RepoPath,
                symbol = Str("Symbol name to centre the graph on. Required unless scope='project'."),
                scope = Str("Optional: 'project' for the whole-project architecture overview (no 'symbol' needed), with the unit chosen via 'mode'."),
                mode = Str("Project graph unit when scope=project: files|classes|functions|auto (default auto = files — one node per source file, the module)."),
            }, ["path"]),
            GetRelationships),
        new ToolSpec("get_project_flow",
            "The whole-project ARCHITECTURE FLOW — the navigable User → App → Controllers → Services → Repositories → Entities → Database map, " +
            "laid out left-to-right by architectural role. This is the view the desktop app's Relationships page draws, and the one to render " +
            "in a diagram: unlike get_relationships (the raw graph) every node carries its column ('layer') and band ('lane'), so a client can " +
            "lay it out without re-deriving the layering. On a repository that ships SEVERAL deployables (a monorepo of services, an api+web pair) " +
            "'focus:apps' draws them as boxes with the API contracts between them, and 'app' narrows every level below to ONE of them. " +
            "Drill with 'focus' — omitted = Overview; 'apps' = every app in the repository and the API contracts between them; " +
            "'app' = this repository's role clusters; 'app:<root>' = ONE app's role clusters; 'features' = every feature and the dependencies " +
            "between them; 'feature:<Name>' = ONE feature's files; 'role:<Role>' = that role's neighbours; 'files:role:<Role>' = every file of " +
            "that role; 'infra:<seam>' = who touches that seam; 'user' = the whole connected app.",
            Schema(new
            {
                path = RepoPath,
                focus = Str("Drill target. omitted = Overview; 'apps' = every app in the repository and the API contracts between them; " +
                    "'app' = this repository's role clusters; 'app:<root>' = ONE app's role clusters; 'features' = every feature and the " +
                    "dependencies between them; 'feature:<Name>' = ONE feature's files; 'role:<Role>' = that role's neighbours; " +
                    "'files:role:<Role>' = every file of that role; 'infra:<seam>' = who touches that seam; 'user' = the whole connected app. " +
                    "Roles are Controller|Service|Repository|Entity|Component|Template|Store|Entry|Routing|Middleware|Helper|Lifecycle."),
                app = Str("Narrow every level to ONE deployable, by its key from the 'apps' focus (e.g. 'apps/api'). Combine with any 'focus' — " +
                    "app + focus:'role:Service' is that app's services, where focus alone would be the whole repository's. An unknown key is " +
                    "refused with the list of apps that exist. Repositories with a single deployable ignore it."),
                expand = Str("Unveil role clusters into their member FILES, on a clustered focus ('app', 'app:<root>', 'infra:*' or 'role:<Role>'): " +
                    "'all', or a comma-separated role list ('Service,Repository'). Without it a drill answers in categories ([Services x14]) and " +
                    "never names a file. Refused on Overview / 'apps' / 'user' / 'files:role:*', which have no clusters."),
                separated = Str("'true' to split the view into one readable BAND per unique target (each band = the nodes of one category that " +
                    "connect to a node, then it, then what it leads on to). Shared nodes are duplicated across bands by design; each node's band is its 'lane'."),
                band = Int("With separated=true: return ONLY this band (1-based, from the 'bands' list) instead of all of them."),
                mode = Str("Graph unit: files|classes|functions|auto (default auto = files — one node per source file, the module, which is what the app's flow uses)."),
            }, ["path"]),
            GetProjectFlow),
        new ToolSpec("find_boundary_users",
            "WHO TOUCHES A SEAM — answer 'which files talk to the database?', 'who calls the external API?', 'what runs on the queue?' with " +
            "actual file paths, grouped by architectural role. This is the desktop app's double-click on a Database / API / Queue node, answered " +
            "as data instead of a diagram: use it when you want the files to open, and get_project_flow when you want a view to draw. Pass a " +
            "plain word ('database', 'api', 'externalapi', 'queue', 'cache', 'auth', 'jobs', 'storage', 'ui', 'platform') — the full " +
            "'infra:database' form is accepted too. Omit or misspell it and the reply lists the boundaries this project actually has. Per-role " +
            "file lists are capped at 50 with 'count' carrying the true total and 'truncated' flagging the cut.",
            Schema(new
            {
                path = RepoPath,
                boundary = Str("The seam: 'database' | 'api' | 'externalapi' | 'queue' | 'cache' | 'auth' | 'jobs' | 'storage' | 'ui' | 'platform' " +
                    "(or the 'infra:*' form). Reply lists what exists if this doesn't match."),
                app = Str("Narrow the answer to ONE deployable, by its key from get_project_flow's 'apps' focus (e.g. 'apps/api') — 'who touches " +
                    "the database IN THIS APP'. An unknown key is refused with the list of apps that exist. Repositories with a single deployable ignore it."),
            }, ["path", "boundary"]),
            BoundaryUsers),
        new ToolSpec("get_node_palette",
            "The node STYLE table the desktop diagram paints with: for every node kind ('role:Service', 'infra:database', 'flow:user', 'File', …) " +
            "its pastel fill hex, border hex, FontAwesome glyph, and silhouette (card|stadium|circle|cylinder|hexagon|shield|external). Call this " +
            "when rendering a graph from get_project_flow / get_relationships so your diagram uses the same colours as the app instead of inventing " +
            "its own — a category that is teal in one view and green in another reads as two different things. Style a node by its 'role' when it " +
            "has one, else its 'kind' (the 'style_kind' rule).",
            Schema(new { }, []),
            _ => NodePaletteJson()),
        new ToolSpec("get_role_provenance",
            "How much of this project's architectural role map is TRUSTWORTHY: for every role (Controller, Service, Repository, Entity, …) how " +
            "many modules got it from a declaration the framework makes (an annotation, a base type, a detected endpoint), from the file's own " +
            "identity (a .vue component, an entry file), from a structural inference (it calls other modules, it touches the database), or from a " +
            "naming convention. Call this before acting on a role breakdown, and to answer 'is this analysis reliable for this repo?' — a role " +
            "that is 100% inferred is a guess the codebase gives us nothing to confirm, which is very different from one that is 100% declared. " +
            "Each row also renders as a ready-made one-line summary.",
            Schema(new { path = RepoPath }, ["path"]),
            args => RoleProvenanceJson(ToolArgs.ReqPath(args))),
        new ToolSpec("list_files_by_role",
            "WHICH FILES are the controllers / services / repositories / entities / components in this project. Omit 'role' for the counts per " +
            "role, then pass one to get that role's files with the evidence behind each ('declared: @Repository', 'touches database'). This is the " +
            "question a text search cannot answer at all — a file is a Controller because of what it inherits, what the framework declares, or " +
            "what it wires to, none of which is a string you can grep for.",
            Schema(new
            {
                path = RepoPath,
                role = Str("Controller | Service | Repository | Entity | Component | Template | Store | Entry | Routing | Middleware | Helper | Lifecycle. Omit for the counts."),
                limit = Int("Max files to list (default 50)."),
            }, ["path"]),
            FilesByRole),
    ];

    // ---- the budget's constants --------------------------------------

    /// <summary>
    /// Estimated serialized characters per node of a project graph — a first cut taken
    /// before anything is serialized.
    /// </summary>
    private const int CharsPerGraphNode = 900;

    /// <summary>
    /// Estimated serialized characters per file once a role cluster is expanded into its
    /// member files.
    /// </summary>
    private const int CharsPerMember = 1000;

    /// <summary>True when <paramref name="g"/> plausibly fits — an estimate, not an oracle.</summary>
    private static bool ProjectGraphMightFit(RelationshipGraph g) =>
        (long)g.Nodes.Count * CharsPerGraphNode <= ResultBudget.MaxChars;

    /// <summary>The one-line answer to "how big is this"; the projection follows it.</summary>
    private static string EstimatedSize(RelationshipGraph g) =>
        $"the full graph is {g.Nodes.Count} nodes and {g.Edges.Count} edges, far past what " +
        "the client accepts";

    /// <summary>
    /// This method serves two requests. With scope=project it returns the whole-project graph, or a
    /// digest when that graph is too large. Otherwise it returns the neighbourhood of a single
    /// symbol. When scope is project, 'symbol' is never read.
    /// </summary>
    internal string GetRelationships(JsonNode? args)
    {
        var path = ToolArgs.ReqPath(args);
        var store = _repos.Store(path);

        // One tool, two root kinds. scope=project is checked before "symbol" is required,
        // so the whole-project overview needs no symbol.
        var scope = args?["scope"]?.GetValue<string>();
        if (string.Equals(scope, "project", StringComparison.OrdinalIgnoreCase))
        {
            var project = _repos.ProjectGraph(path, ToolArgs.ModeOf(args));
            // This check is cheap and runs before serializing. It uses only the node count. For
            // example, 200 nodes are estimated at 180,000 characters. A graph that clearly cannot
            // fit goes straight to a digest and is never serialized.
            if (!ProjectGraphMightFit(project))
                return Json(DigestPayloads.ProjectDigest(project, EstimatedSize(project)));
            // The estimate can be too low, so the serialized JSON is measured as well. If that
            // measurement fails, the reply is still a digest, and the digest carries the measured
            // oversize.
            var wire = Json(GraphPayloads.GraphDto(project));   // still the backstop
            return ResultBudget.Fits(wire)
                ? wire
                : Json(DigestPayloads.ProjectDigest(project, ResultBudget.Oversize(wire)));
        }

        var symbolName = ToolArgs.Req(args, "symbol");
        // Only the first definition found is used. When several symbols share the name, the graph
        // centres on whichever one the store returns first.
        var current = store.FindDefinitions(symbolName, 1).FirstOrDefault();
        if (current is null)
            return ToolError.NotFound($"No definition named '{symbolName}'.");
        // The neighbourhood reads roles from the role map the session cache holds for this path.
        var graph = _relationships.GetNeighborhood(store, current, _repos.Roles(path));
        return Json(GraphPayloads.GraphDto(graph));
    }

    /// <summary>
    /// The project-level ARCHITECTURE FLOW: the same <see cref="ProjectFlow"/> the desktop's
    /// Relationships canvas draws, built over this repository's project graph and projected
    /// for the requested <c>focus</c>.
    ///
    /// <para>Drilling is a <c>focus</c> string, exactly as on the wire. Clustered drills can
    /// be unveiled into member files with <c>expand</c>; what does not fit the budget stays a
    /// cluster and is listed as collapsed.</para>
    /// </summary>
    internal string GetProjectFlow(JsonNode? args)
    {
        var path = ToolArgs.ReqPath(args);
        var graph = _repos.ProjectGraph(path, ToolArgs.ModeOf(args));
        var focus = args?["focus"]?.GetValue<string>();
        var containers = _repos.Containers(path);
        var flow = ProjectFlow.From(graph, containers?.Set, _repos.Stack(path));
        var app = args?["app"]?.GetValue<string>();

        // 'app:<root>' is the same drill as app:'<root>' with focus:'app', so a focus that
        // names an app is rewritten into that form when no 'app' was passed.
        if (string.IsNullOrWhiteSpace(app) && FocusId.TryApp(focus, out var implied))
        {
            app = implied;
            focus = "app";
        }

        // Scoping to apps — by key or through the 'apps' focus — is refused up front when
        // the repository does not allow it; the reply lists the apps that exist.
        if ((!string.IsNullOrEmpty(app) || FocusId.IsApps(focus))
            && !_repos.AppScopeAllowed(path, out var refusal))
        {
            return ToolError.NotFound(refusal, KnownApps(containers));
        }

        string? appName = null;
        if (!string.IsNullOrEmpty(app))
        {
            var scoped = flow.ForApp(app);
            if (scoped is null)
                return ToolError.NotFound($"No app '{app}' in this repository.", KnownApps(containers));
            flow = scoped;
            // If the key has no container, the display name falls back to the key itself.
            appName = AppNameOf(containers, app);
        }

        // `expand` only applies to a clustered drill; on anything else it would be dropped
        // without a word, which is exactly how an agent ends up believing there is nothing
        // behind a cluster box. A parameter that cannot apply says so.
        if (!string.IsNullOrWhiteSpace(args?["expand"]?.GetValue<string>())
            && !FocusId.IsClustered(focus))
        {
            return ToolError.BadRequest(
                "'expand' only applies to a clustered drill — focus:'app', 'app:<root>', " +
                $"'role:<Role>' or 'infra:<seam>'. The focus '{focus ?? "(none)"}' has no clusters to unveil.",
                new { expected = "app | app:<root> | role:<Role> | infra:<seam>" });
        }

        // Roles unveiled into files when asked (expand). Roles that do not fit the budget
        // stay clusters and are named in the reply, so a partly expanded view never reads
        // as complete.
        var expanded = RolesToExpand(args, flow, focus);
        IReadOnlyList<SymbolRole> collapsed = [];
        // FitExpansion runs only when at least one known role was requested. It can return null
        // when no requested role fits. The code below then falls back to the plain clustered view.
        if (expanded is { Count: > 0 })
            (expanded, collapsed) = FitExpansion(flow, focus, expanded);
        // The view is chosen three ways. With no expansion it is the plain focus view. On any app
        // focus it is AppView, and otherwise FocusView, in both cases with the roles that fit.
        var view = expanded is null ? flow.View(focus)
            : FocusId.IsAnyApp(focus) ? flow.AppView(expanded)   // one app, or the repo as root clusters
            : flow.FocusView(focus, expanded);

        var separated = ToolArgs.Flag(args, "separated");
        if (separated) view = view.Separated();
        var bandNo = args?["band"]?.GetValue<int?>();
        if (bandNo is { } no)
        {
            // 'band' is validated only after 'separated' has been applied. A band number without
            // separated=true is refused instead of being ignored.
            if (!separated)
                return ToolError.BadRequest("'band' requires separated=true — bands only exist in the separated projection.");
            view = view.Band(no);
        }

        return Json(FlowPayload.View(view, focus, separated, bandNo, Collapsed(flow, focus, collapsed), app, appName));
    }

    /// <summary>The apps of this repository, by key and name, for a refusal to list.</summary>
    private static object KnownApps(ContainerOutcome? containers) =>
        new
        {
            apps = (containers?.Set.Real ?? Enumerable.Empty<Container>())
                .Select(c => new { key = c.Key, name = c.Name })
                .ToList(),
        };

    /// <summary>The display name of the app with <paramref name="key"/>, else the key itself.</summary>
    private static string AppNameOf(ContainerOutcome? containers, string key) =>
        containers?.Set.Real.FirstOrDefault(c => c.Key == key)?.Name ?? key;

    // ---- the link budget ----------------------------------------------------------------
    //
    // A graph's size grows with the repository. So the budget here never cuts the JSON:
    // it only decides which roles open into files, and the rest stay cluster boxes.

    /// <summary>
    /// Expand as many of <paramref name="wanted"/> as fit in two thirds of
    /// <see cref="ResultBudget.MaxChars"/>, smallest first; the rest STAY CLUSTERS. The role reads
    /// "24 services" and drilling it does open — a refusal would read as an empty bucket.
    /// </summary>
    private static (IReadOnlySet<SymbolRole> Expanded, IReadOnlyList<SymbolRole> Collapsed)
        FitExpansion(ProjectFlow flow, string? focus, IReadOnlySet<SymbolRole> wanted)
    {
        // Each role's cost is the largest file count among its cluster nodes in this view.
        // Clusters with no role and empty clusters are skipped. A requested role absent from this
        // map is neither expanded nor reported as collapsed.
        var sizes = flow.View(focus).Nodes
            .Where(n => n.Role != SymbolRole.Plain && n.Count > 0)
            .GroupBy(n => n.Role).ToDictionary(g => g.Key, g => g.Max(n => n.Count));
        // Only two thirds of the budget goes to expanded members, leaving the rest for the
        // clusters, edges and envelope. For example, if Max were 90,000, the expansion allowance
        // would be 60,000.
        var left = ResultBudget.MaxChars * 2 / 3;
        var expand = new HashSet<SymbolRole>();
        var stays = new List<SymbolRole>();
        // Roles are taken smallest first, so as many roles as possible open. Continuing the
        // example, 24 services cost 24,000 and fit. A role of 40 files would then cost 40,000,
        // exceed the remaining 36,000, and stay a cluster.
        foreach (var role in wanted.Where(sizes.ContainsKey).OrderBy(r => sizes[r]))
        {
            var cost = sizes[role] * CharsPerMember;
            if (cost <= left) { expand.Add(role); left -= cost; }
            else stays.Add(role);
        }
        // When nothing fits, the result is null rather than an empty set. The caller then takes
        // the unexpanded view.
        return (expand.Count == 0 ? null : expand, stays);
    }

    /// <summary>
    /// The collapsed remainder, as a <b>map</b>, so the reason it did not expand can
    /// outlive its single, evictable text line. <c>null</c> when nothing is collapsed —
    /// the field is then omitted, which is what a client reads as "everything is here".
    /// The numbers are the file counts of each role's cluster in this view.
    /// </summary>
    private static object? Collapsed(
        ProjectFlow flow, string? focus, IReadOnlyList<SymbolRole> roles)
    {
        // An empty list gives null, so the 'collapsed' field is left out. A client reads that
        // absence as a complete view.
        if (roles is { Count: 0 }) return null;
        // Sizes are computed exactly as in FitExpansion, so the file counts shown match the costs
        // that kept each role collapsed.
        var sizes = flow.View(focus).Nodes
            .Where(n => n.Role != SymbolRole.Plain && n.Count > 0)
            .GroupBy(n => n.Role).ToDictionary(g => g.Key, g => g.Max(n => n.Count));
        return new
        {
            reason = "too large to expand together; these stayed as cluster boxes",
            roles = roles
                .OrderByDescending(r => sizes.GetValueOrDefault(r))   // declaration order is not size order
                .Select(r => new { role = r.ToString(), files = sizes.GetValueOrDefault(r) }),
            hint = $"expand them one at a time — expand:'{roles[0]}'",
        };
    }

    /// <summary>
    /// Which files hold a role (<c>list_files_by_role</c>). A role is the answer to a
    /// question about <b>meaning</b>, and a file is a Controller because of what it
    /// inherits, what the framework declares, or what it wires to — none of which is a
    /// string you can grep for. Every row carries the evidence behind its role
    /// ("@Controller", "touches database"), which is what lets an agent verify a reported
    /// role instead of trusting it. Omit <c>role</c> for the counts per role.
    /// </summary>
    internal string FilesByRole(JsonNode? args)
    {
        var path = ToolArgs.ReqPath(args);
        var roles = _repos.Roles(path);
        var name = args?["role"]?.GetValue<string>();

        // With no role given, the reply is the counts per role taken from provenance, and no files
        // are listed.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Json(new
            {
                roleCounts = roles.Provenance().ToDictionary(p => p.Role.ToString(), p => p.Total),
                total = roles.Count,
                hint = "pass role:'<Role>' for that role's files and the evidence behind each",
            });
        }

        // None parses as a valid enum value but is not a role a file can be asked for, so it is
        // refused along with unknown names.
        if (!Enum.TryParse<SymbolRole>(name, ignoreCase: true, out var role) || role == SymbolRole.Plain)
        {
            return ToolError.BadRequest($"'{name}' is not a role.",
                new { roles = roles.Provenance().Select(p => p.Role.ToString()) });
        }

        var limit = ToolArgs.Limit(args, 50);
        // The limit keeps the first files in the order of Facts. Only those kept files are then
        // sorted by path. A truncated list is therefore not guaranteed to be the alphabetically
        // first files.
        var files = roles.Facts.Where(f => f.Value.Role == role).ToList();
        return Json(new
        {
            role = role.ToString(),
            count = files.Count,
            returned = Math.Min(limit, files.Count),
            truncated = files.Count > limit ? true : (bool?)null,
            files = files.Take(limit)
                .Select(f => new
                {
                    // Repo-relative, like every other file an MCP reply names.
                    file = SourceAccess.RepoRelative(path, f.Key),
                    reason = f.Value.Reason,
                    evidence = f.Value.Evidence.ToString(),
                })
                .OrderBy(f => f.file, StringComparer.OrdinalIgnoreCase),
        });
    }

    /// <summary>
    /// Architecture roles this focus may unveil. Only clustered focuses surface cluster
    /// rows; on any other focus, or with no <c>expand</c>, nothing is unveiled. Unknown
    /// role names are ignored, and a value naming none selects nothing.
    /// </summary>
    private static IReadOnlySet<SymbolRole>? RolesToExpand(JsonNode? args, ProjectFlow flow, string? focus)
    {
        // Clustered = the one source of truth (FocusId.IsClustered).
        var expand = args?["expand"]?.GetValue<string>();
        // This returns null, meaning nothing is unveiled, in two cases: when 'expand' is absent,
        // and when the focus has no clusters.
        if (string.IsNullOrWhiteSpace(expand) || !FocusId.IsClustered(focus)) return null;

        // 'all' also includes None. FitExpansion drops None because cluster nodes without a role
        // are never sized.
        if (expand.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
            return Enum.GetValues<SymbolRole>().ToHashSet();

        var out_ = new HashSet<SymbolRole>();
        foreach (var part in expand.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Enum.TryParse<SymbolRole>(part, ignoreCase: true, out var r)) out_.Add(r);
        // A value that names no known role returns null, the same as omitting 'expand'. It does
        // not produce an empty set.
        return out_.Count == 0 ? null : out_;
    }

    /// <summary>
    /// WHO TOUCHES A SEAM — the desktop's double-click on a Database / API / Queue node,
    /// answered as data instead of a diagram. An agent's number-1 question about a repo
    /// is <i>"which files talk to the database?"</i>. This asks the seam directly, grouped
    /// by role so the caller keeps the architecture around each file, and the per-role caps
    /// keep the answer inside the budget.
    ///
    /// <para>Driven off the same <c>ProjectFlow.FocusView("infra:&lt;seam&gt;")</c> the
    /// canvas uses, so a "database user" here is by construction one the diagram draws.</para>
    /// </summary>
    internal string BoundaryUsers(JsonNode? args)
    {
        var path = ToolArgs.ReqPath(args);
        // Settle runs before the graph is read, and this method always reads the file-level graph,
        // whatever 'mode' is.
        _repos.Settle(path);
        var graph = _repos.ProjectGraph(path, ProjectGraphScope.Files);

        // The seams list is distinct and sorted in ordinal order. It is used both to check the
        // request and as the listing shown in every refusal.
        var seams = graph.Nodes
            .Where(n => n.Kind.StartsWith("infra:", StringComparison.Ordinal))
            .Select(n => n.Kind).Distinct().Order().ToList();

        var raw = args?["boundary"]?.GetValue<string>()?.Trim() ?? string.Empty;
        // A missing or blank boundary is refused, and the seams that exist are listed.
        if (raw.Length == 0) return ToolError.BadRequest("'boundary' is required.", seams);

        // The 'infra:' prefix is matched without regard to case, and everything after it is
        // lower-cased. So "INFRA:Database" and "Database" both become "infra:database".
        var id = raw.StartsWith("infra:", StringComparison.OrdinalIgnoreCase)
            ? "infra:" + raw["infra:".Length..].ToLowerInvariant()
            : "infra:" + raw.ToLowerInvariant();

        if (!seams.Contains(id))
            return ToolError.NotFound($"This project has no '{id}' boundary.", seams);

        var containers = _repos.Containers(path);
        var flow = ProjectFlow.From(graph, containers?.Set, _repos.Stack(path));
        var app = args?["app"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(app))
        {
            // Here the scoping check applies only when an app key is passed. This tool has no
            // 'apps' focus.
            if (!_repos.AppScopeAllowed(path, out var refusal))
                return ToolError.NotFound(refusal, KnownApps(containers));
            var scoped = flow.ForApp(app);
            if (scoped is null)
                return ToolError.NotFound($"No app '{app}' in this repository.", KnownApps(containers));
            flow = scoped;
        }
        // Every role is expanded, so each member file of the seam appears as a File node. The
        // per-role cap below keeps the reply bounded instead of FitExpansion.
        var all = Enum.GetValues<SymbolRole>().ToHashSet();
        var view = flow.FocusView(id, all);

        // The seam node can be missing from a scoped view. Its label then falls back to the id,
        // and evidence is omitted.
        var stake = view.Nodes.FirstOrDefault(n => n.Id == id);
        const int perRole = 50;
        // Groups are ordered by size, largest first. Each group's count is the true total before
        // the cap of 50 is applied.
        var byRole = view.Nodes.Where(n => n.Kind == FlowNodeKind.Member)
            .GroupBy(n => n.Role).OrderByDescending(g => g.Count())
            .Select(g => new
            {
                role = g.Key.ToString(),
                count = g.Count(),
                truncated = g.Count() > perRole ? true : (bool?)null,
                users = g.Take(perRole).Select(n => new
                {
                    name = n.Label,
                    file = n.File,
                    line = n.Line == 0 ? (int?)null : n.Line,
                }),
            }).ToList();

        return Json(new
        {
            seam = id,
            label = stake?.Label ?? id,
            app = string.IsNullOrEmpty(app) ? null : app,
            evidence = stake is { Facts.Count: > 0 } ? (IReadOnlyList<string>)stake.Facts : null,
            total = byRole.Sum(r => r.count),
            byRole,
        });
    }

    /// <summary>
    /// The app's node <b>STYLE</b> table — one entry per node <c>kind</c>, carrying the
    /// fill / border / icon / shape the desktop's architecture map draws it with. It names
    /// no colour itself, it reads the SAME table the canvas reads. A coding assistant
    /// rendering a diagram from <c>get_project_flow</c> or <c>get_relationships</c> would
    /// otherwise have to <i>hardcode</i> its own palette.
    /// The ROLE-keyed entries are why <c>style_kind</c> reads "role, else kind".
    /// </summary>
    internal string NodePaletteJson() => Json(FlowPayload.Palette());

    /// <summary>
    /// How much of this project's architectural role map is <b>trustworthy</b>, per role —
    /// read from <see cref="RoleMap.Provenance"/>: how many modules got each role from a
    /// declaration, the file's identity, a structural inference, or a naming convention.
    /// That is the difference between a role the codebase declares and one that is only
    /// inferred.
    /// </summary>
    internal string RoleProvenanceJson(string path)
    {
        var rows = _repos.Roles(path).Provenance();
        // Totals are summed across the roles. For example, 37 certain out of 40 is 92.5%, and
        // Math.Round's default banker's rounding makes that 92.
        var total = rows.Sum(r => r.Total);
        var certain = rows.Sum(r => r.Certain);
        return Json(new
        {
            totalRoles = total,
            certainPercent = total == 0 ? 0 : (int)Math.Round(certain * 100.0 / total),
            roles = rows.Select(r => new
            {
                role = r.Role.ToString(),
                r.Total,
                r.Declared,
                r.FileIdentity,
                r.Structural,
                r.Convention,
                r.CertainPercent,
                // The ready-made line, so a client renders rather than re-derives.
                summary = r.Summary(),
            }),
        });
    }
}
