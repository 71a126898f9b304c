using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>
/// Role determination and structural widening — the parts of the graph that turn "raw symbols
/// and edges" into "a map a developer can read".
///
/// Split into steps in this order:
///   1. <see cref="MergeTemplatePairings"/> — collapse component+view into one node, FIRST, so the
///      step below sees the merged node rather than judging the pair twice.
///   2. <see cref="TagRolesStructurally"/> — role/evidence tagging (file identity → declared →
///      convention → structural), including the registered-middleware name role.
///
/// Whole-code reachability ("what is the program itself") is a deliberately separate, non-destructive
/// overlay — see Stacks/CoreClusterIdentifier.cs — so this graph keeps showing the full picture while
/// that identifies its spine.
///
/// Extracting each step as its own class/file is the §5.8 class-split step; the logic here is
/// unchanged (factoring is a no-op), only its location moved out of GraphQueryService.Build.
/// </summary>
internal static class RolePass
{
    /// <summary>Combine two structures: whichever side has one, then fold the other in (no double counting).</summary>
    private static NodeStructure? Merge(NodeStructure? a, NodeStructure? b) =>
        a is null ? b : b is null ? a : a.Merge(b);

    // ---------------------------------------------------------------- step 1
    /// <summary>
    /// Collapse each detected component↔view pairing into ONE node: union its symbols, merge its
    /// structure, and drop the separate view node. The pair already says that exactly what the user
    /// wants to see — it just needs to be TOLD it's one thing, and that's a node merge, not another
    /// scoring rule. Pairs whose endpoints aren't both already in the graph (low-structure dialects
    /// left out at their detector) are simply skipped.
    /// TEMPLATE-FIRST, so the role step below that gives roles to non-code files
    /// sees a "view" node already merged into its owning "component" node rather than judging it
    /// twice. Merged node takes the component's Id but the union of both files and both node
    /// structures; edges that referenced the consumed view's Id are rewired to the surviving
    /// component's Id.
    /// </summary>
    public static void MergeTemplatePairings(GraphBuildContext g)
    {
        var nodes = g.Nodes;
        var edges = g.Edges;
        var pairings = g.Stack?.TemplatePairings;
        if (pairings is null || pairings.Count == 0) return;

        // Every node id is indexed as its own path, so a pairing resolves only when a file path is
        // itself a node id; symbol-keyed nodes never match here.
        var fileIndex = new PathIndex<string>();                   // file path → owning node id
        foreach (var id in nodes.Keys) fileIndex.Add(id, id);

        // viewId → componentId, but only for view nodes that exist as graph nodes of their own
        // (a component boundary whose dialect produced no per-file node has nothing to fold).
        var viewToComponent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in pairings)
        {
            // A pairing whose two files resolve to the same node would merge a node into itself
            // and then remove it, so that case is skipped.
            if (!fileIndex.TryGet(p.ComponentFile, out var componentId) ||
                !fileIndex.TryGet(p.TemplateFile, out var viewId) ||
                componentId == viewId) continue;

            // A view already folded by an earlier pairing is gone from nodes, so a second pairing
            // naming it is skipped here rather than merged twice.
            if (!nodes.TryGetValue(componentId, out var component) || !nodes.ContainsKey(viewId)) continue;

            // The component keeps its Id, Kind and role fields; only the file list and structure
            // grow.
            nodes[componentId] = component with
            {
                // no duplicates even if two pairings ever claimed the same view; the file list shows
                // both, which is honest ("one node, two files") rather than one file hiding the other
                AssociatedFiles = component.AssociatedFiles.Append(viewId).Distinct().ToList(),
                Structure = Merge(component.Structure, nodes[viewId].Structure),
            };
            nodes.Remove(viewId);
            // Recorded only after the merge succeeds, so the edge rewiring below touches exactly
            // the views that were actually removed.
            viewToComponent[viewId] = componentId;
        }
        // With nothing merged, the edge list is left exactly as it was, including any duplicates
        // it already held.
        if (viewToComponent.Count == 0) return;

        // Rewire AND dedupe in one pass: a view's rendered-by Touches edge and its owning
        // component's regular edges often name the same (source,target,kind) pair after
        // rewiring, and duplicate edges read as noise rather than signal.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rewired = new List<RelEdge>();
        foreach (var e in edges)
        {
            var source = viewToComponent.GetValueOrDefault(e.SourceId, e.SourceId);
            var target = viewToComponent.GetValueOrDefault(e.TargetId, e.TargetId);
            if (source == target) continue;                        // a component→its-own-template edge is now a self-loop: drop it
            // Edges to nodes that are not in the graph are dropped here too, not just rewired
            // ones, so this pass also prunes dangling edges.
            if (!nodes.ContainsKey(source) || !nodes.ContainsKey(target)) continue;
            // The NUL separator keeps ids that contain each other from colliding, so "a"+"bc" and
            // "ab"+"c" give different keys. The first edge per (source, target, kind) wins, and
            // its label and other fields are kept.
            if (!seen.Add($"{source}\0{target}\0{e.Kind}")) continue;

            // An untouched edge is reused as is; only rewired edges get a copy.
            rewired.Add(source == e.SourceId && target == e.TargetId ? e : e with { SourceId = source, TargetId = target });
        }

        // Cleared and refilled in place so that other holders of the same list see the result.
        edges.Clear();
        edges.AddRange(rewired);
    }

    // ---------------------------------------------------------------- step 2
    /// <summary>
    /// Role tagging. STRUCTURE decides, not arbitrary scoring:
    ///   (0) declared  — what the symbol/file is FOR (framework entry/router/store/component/template
    ///       file, base type / annotation, stack registration, endpoints and ORM entities).
    ///   (1) CONVENTION— a role word in the name, or the file's conventional name;
    ///       the dev renames to change it.
    ///   (2) STRUCTURAL — for nodes still untagged, iterate to a fixpoint:
    ///         service = imports other modules, touches an external system (api/cache/queue/storage/jobs),
    ///                   or uses repositories/entities
    /// Each tag also remembers its evidence rank + reason so explicit-vs-convention disagreements can
    /// be surfaced honestly instead of one silently winning over the other.
    /// </summary>
    public static void TagRolesStructurally(GraphBuildContext g)
    {
        var nodes = g.Nodes;
        var edges = g.Edges;
        var ctx = g.Symbols;
        var dir = g.Stack;
        var nodeSymbols = g.NodeSymbols;

        // Every "what is a symbol's declared role" decision (base-type/attribute → role, the
        // file's framework-identity role, ORM entity detection) lives in StackSymbolOverlay.
        var overlay = StackSymbolOverlay.From(dir);
        var roleOf = new Dictionary<string, SymbolRole>(StringComparer.Ordinal);
        var factOf = new Dictionary<string, RoleFact>(StringComparer.Ordinal);

        // A node's symbols: the ones grouped under it, else the single symbol its id names.
        List<CodeSymbol> SymbolsOf(string id)
        {
            if (nodeSymbols.TryGetValue(id, out var list)) return list;
            return ctx.ByFull.TryGetValue(id, out var one) ? new List<CodeSymbol> { one } : new List<CodeSymbol>();
        }

        // Type/module symbols speak for the node when it has any; otherwise all of its symbols do.
        List<CodeSymbol> csEnt(string id)
        {
            var all = SymbolsOf(id);
            var types = all.Where(s => SymbolKindRules.IsTypeOrModule(s.Kind)).ToList();
            return types.Count > 0 ? types : all;
        }

        // The reason must read naturally on its own, since it is shown next to the role.
        void Set(string id, SymbolRole role, RoleEvidence evidence, string reason)
        {
            roleOf[id] = role;
            factOf[id] = new RoleFact(role, evidence, reason);
        }

        // Only Repository or Entity targets count here, so the structural pass below spreads from
        // data-access code outward.
        bool InternalTarget(string target) => roleOf.GetValueOrDefault(target) is SymbolRole.Repository or SymbolRole.Entity;

        foreach (var (id, node) in nodes)
        {
            var kind = node.Kind;
            // Seam nodes never enter roleOf, so every later loop and the edge indexing treat them
            // as outside the role graph.
            if (kind.StartsWith("infra:", StringComparison.Ordinal)) continue;   // seam nodes get no role

            // Every non-seam node is registered as Plain first; the later passes iterate roleOf's
            // keys, so this is what makes a node eligible for them.
            roleOf[id] = SymbolRole.Plain;
            var cnt = csEnt(id);
            // File-identity checks run in this order and the first match wins. For example, a file
            // that is both an entry file and a template is tagged Entry.
            if (kind == "File" && overlay.IsEntryFile(id)) Set(id, SymbolRole.Entry, RoleEvidence.FileIdentity, "framework entry file");
            else if (kind == "File" && overlay.IsRouterFile(id)) Set(id, SymbolRole.Routing, RoleEvidence.FileIdentity, "framework router file");
            else if (kind == "File" && overlay.IsStoreFile(id)) Set(id, SymbolRole.Store, RoleEvidence.FileIdentity, "declares a state container");
            else if (kind == "File" && EntryPointCatalog.ComponentFileExtensions.Contains(Path.GetExtension(id))) Set(id, SymbolRole.Component, RoleEvidence.FileIdentity, "component file dialect");
            else if (kind == "File" && (MarkupCatalog.IsTemplate(id) || overlay.IsPythonTemplate(id) || overlay.IsCmsTemplateFile(id))) Set(id, SymbolRole.Template, RoleEvidence.FileIdentity, "view template file");
            else if (kind == "File" && overlay.IsCmsLifecycleFile(id)) Set(id, SymbolRole.Lifecycle, RoleEvidence.FileIdentity, "host lifecycle script");
            else
            {
                // Symbols are tried one at a time. On each symbol the order is base type, then
                // annotation, then declared role, then name, and the first hit on the first symbol
                // that has any ends the search.
                foreach (var cs in cnt)
                {
                    if (overlay.BaseRole(cs) is { } bTag) { Set(id, bTag, RoleEvidence.Declared, "declared: base type"); break; }
                    if (overlay.AnnotationRole(cs) is { } aTag) { Set(id, aTag, RoleEvidence.Declared, "declared: annotation"); break; }

                    var dt = overlay.RoleOf(cs, fileNameFallback: false, out var dr);
                    if (dt != SymbolRole.Plain)
                    {
                        // A registered-middleware match on a non-type symbol comes only from its
                        // name, so it is ranked as convention, which lets the filename step below
                        // still override it.
                        var mw = dr == "stack: registered middleware" && !SymbolKindRules.IsTypeOrModule(cs.Kind);
                        Set(id, dt, mw ? RoleEvidence.Convention : RoleEvidence.Declared, mw ? $"name: {cs.Name} matches registered middleware" : $"declared: {dr}");
                        break;
                    }

                    var nt = overlay.RoleOf(cs, fileNameFallback: true, out var nr);
                    // Only these name-derived roles are trusted this early. Any other name
                    // suggestion waits for the last-resort pass, after structural Service tagging
                    // has had a chance.
                    if (nt is SymbolRole.Controller or SymbolRole.Repository or SymbolRole.Entity or SymbolRole.Component or SymbolRole.Store or SymbolRole.Middleware)
                    {
                        Set(id, nt, RoleEvidence.Convention, $"name: {nr}");
                        break;
                    }
                }
            }
        }

        // What the stack itself declares — the files that serve or declare routes, and ORM entity
        // sources — fills in any node still untagged after the pass above.
        foreach (var (id, role, reason) in FileFacts(g))
        {
            // Stack facts only fill Plain nodes. If several facts name the same node, the last one
            // yielded wins, because each later one still sees Plain... no: the first one yielded
            // wins, because once a fact is Set the node is no longer Plain.
            if (roleOf.GetValueOrDefault(id, SymbolRole.Plain) == SymbolRole.Plain) Set(id, role, RoleEvidence.Declared, reason);
        }

        // Filename-as-name precedence: a file's own conventional name overrides a plain node or a
        // name-convention tag, but never a declared or file-identity decision.
        foreach (var id in roleOf.Keys.ToList())
        {
            // A node is skipped only if it already has a role and that role is not ranked
            // Convention. Plain nodes and convention tags fall through to be overridden.
            if (roleOf[id] != SymbolRole.Plain && factOf.GetValueOrDefault(id)?.Evidence != RoleEvidence.Convention) continue;
            // Nodes without a File use their id as the path, which matches by-file graphs where
            // the id is the path.
            if (nodes.TryGetValue(id, out var n) && overlay.FileRole(n.File ?? id) is { } fr)
            {
                var (frRole, frIdentity, frName) = fr;
                Set(id, frRole, frIdentity ? RoleEvidence.FileIdentity : RoleEvidence.Convention, (frIdentity ? "framework file name: *" : "name: *") + frName);
            }
        }

        var touchesInfra = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var internalDeps = new Dictionary<string, List<string>>(StringComparer.Ordinal);       // from -> internal targets it calls
        var isCompOrCtx = new HashSet<string>(StringComparer.Ordinal);                          // from -> it Imports something

        foreach (var e in edges)
        {
            if (e.Kind == RelationKind.Touches && e.TargetId.StartsWith("infra:", StringComparison.Ordinal))
            {
                // Only edges from nodes that have a role are counted, which excludes seam-to-seam
                // edges and nodes that were dropped earlier.
                if (roleOf.ContainsKey(e.SourceId)) Get(touchesInfra, e.SourceId).Add(e.TargetId);
                continue;
            }
            // An internal dependency needs both ends in roleOf, which keeps infra targets and
            // edges from unknown nodes out of the structural evidence.
            if (!roleOf.ContainsKey(e.SourceId) || !roleOf.ContainsKey(e.TargetId)) continue;
            if (e.SourceId == e.TargetId) continue;
            GetList(internalDeps, e.SourceId).Add(e.TargetId);
            // Any internal Imports edge is enough to mark a node; that alone makes it a Service
            // candidate below.
            if (e.Kind == RelationKind.UsesType) isCompOrCtx.Add(e.SourceId);
        }

        // external systems (not internal code) whose touch makes a node a service
        var infraSeeds = new[] { "infra:externalapi", "infra:cache", "infra:queue", "infra:storage", "infra:jobs" };

        // Helpers/Utils/Shared = name convention, any language.
        foreach (var id in roleOf.Keys.ToList())
        {
            // Helper tagging runs before the structural loop, so a helper-named node that imports
            // modules stays a Helper and does not become a Service.
            if (roleOf[id] == SymbolRole.Plain && csEnt(id).Any(overlay.IsHelperName))
                Set(id, SymbolRole.Helper, RoleEvidence.Convention, "name: helper/utility suffix");
        }

        // structural iteration, run to a fixpoint (at most four passes) so chains pick up downstream roles
        for (var pass = 0; pass < 4; pass++)
        {
            var changed = false;
            foreach (var id in roleOf.Keys.ToList())
                if (roleOf[id] == SymbolRole.Plain)
                {
                    var touches = touchesInfra.TryGetValue(id, out var ts) && infraSeeds.Any(ts.Contains);
                    var callsInternals = internalDeps.TryGetValue(id, out var ds) && ds.Any(InternalTarget);
                    if (isCompOrCtx.Contains(id) || touches || callsInternals)
                    {
                        // The reason given reflects the first of the three tests that matched, in
                        // this order: imports, external touch, data use.
                        var why = isCompOrCtx.Contains(id) ? "calls other modules" : touches ? "touches an external system" : "uses entities/repositories";
                        Set(id, SymbolRole.Service, RoleEvidence.Structural, why);
                        changed = true;
                    }
                }
            if (!changed) break;
        }

        // Last resort for still-untagged nodes: any role the symbol's name (or file name) suggests.
        foreach (var id in roleOf.Keys.ToList())
        {
            if (roleOf[id] != SymbolRole.Plain) continue;
            foreach (var api in csEnt(id))
            {
                var apiRole = overlay.RoleOf(api, fileNameFallback: true, out var apiWhy);
                if (apiRole != SymbolRole.Plain)
                {
                    Set(id, apiRole, RoleEvidence.Convention, $"name: {apiWhy}");
                    break;
                }
            }
        }

        // ---- sync: roleOf -> graph nodes (Plain nodes keep their existing role fields).
        foreach (var (id, role) in roleOf)
        {
            // A Plain result never overwrites a role the node already carries from earlier stages.
            if (role == SymbolRole.Plain || !nodes.TryGetValue(id, out var n)) continue;
            var e = factOf.GetValueOrDefault(id);
            // Without a recorded fact the evidence defaults to Structural and the reason to empty;
            // every Set call in this pass writes both anyway.
            nodes[id] = n with { Role = role, RoleEvidence = e?.Evidence ?? RoleEvidence.Structural, RoleReason = e?.Reason ?? string.Empty };
        }
    }

    private static IEnumerable<(string Id, SymbolRole Role, string Reason)> FileFacts(GraphBuildContext g)
    {
        var dir = g.Stack;
        if (dir is null)
        {
            yield break;
        }

        // Only nodes with a File are indexed. If two nodes share a file, which id the index
        // returns is decided by PathIndex.
        var byFile = new PathIndex<string>();                      // file path → node id
        foreach (var n in g.Nodes.Values)
        {
            if (!string.IsNullOrEmpty(n.File)) byFile.Add(n.File, n.Id);
        }
        if (byFile.Count == 0)
        {
            yield break;
        }

        foreach (var ep in dir.Endpoints)
        {
            // One endpoint can yield both a handler fact and a source fact, and they may name the
            // same node. Since the first fact that reaches a Plain node wins, the handler's
            // Controller tag comes first.
            if (!string.IsNullOrEmpty(ep.HandlerFile) && byFile.TryGet(ep.HandlerFile, out var handlerId))
                yield return (handlerId, SymbolRole.Controller, "declared: serves " + ep.Route);

            // A route-table source only declares the route, so it is tagged Routing; any other
            // source is taken to serve the route itself.
            if (!string.IsNullOrEmpty(ep.SourceFile) && byFile.TryGet(ep.SourceFile, out var sourceId))
                yield return ep.Origin == EndpointOrigin.RouteTable
                    ? (sourceId, SymbolRole.Routing, "declared: declares route " + ep.Route)
                    : (sourceId, SymbolRole.Controller, "declared: serves " + ep.Route);
        }

        foreach (var entity in dir.Entities)
        {
            if (!string.IsNullOrEmpty(entity.SourceFile) && byFile.TryGet(entity.SourceFile, out var entityId))
                yield return (entityId, SymbolRole.Entity, "declared: ORM entity " + entity.Name);
        }
    }

    static HashSet<string> Get(Dictionary<string, HashSet<string>> map, string key)
    {
        if (!map.TryGetValue(key, out var set)) map[key] = set = new HashSet<string>(StringComparer.Ordinal);
        return set;
    }

    static List<string> GetList(Dictionary<string, List<string>> map, string key)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        return list;
    }
}
