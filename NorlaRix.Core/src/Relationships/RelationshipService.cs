using NorlaRix.Core.Abstractions;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Boundaries;
using NorlaRix.Core.Relationships.Graph;
using NorlaRix.Core.Relationships.Graph.Passes;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// Builds relationship graphs from the recorded index. Call structure comes from the shared
/// <see cref="CallGraphService"/>.
/// </summary>
public sealed partial class RelationshipService : IRelationshipService
{
    /// <summary>
    /// Each bucket of the neighbourhood (callees, callers, subtypes, members, users) is cut at this
    /// many entries.
    /// </summary>
    private const int PerBucketCap = 24;
    private const int ProjectNodeCap = 600;

    private readonly ICallGraphService _callGraph;

    public RelationshipService(ICallGraphService callGraph) => _callGraph = callGraph;

    /// <summary>One project graph, computed once, answering every role in it. A query resolves roles for
    /// hundreds of files over the same input — answering each with its own whole-project build was the slow
    /// path. Keyed on the normalized path; the two slash spellings name one file.</summary>
    public RoleMap GetRoles(ISymbolStore store, StackReport? stack = null)
    {
        var project = GetProjectGraph(store, ProjectGraphScope.Files, stack);
        var facts = new Dictionary<string, RoleFact>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in project.Nodes)
        {
            // Only files with a role are recorded; a file whose own node has a role overwrites,
            // while a pairing uses TryAdd, so a file's own role takes precedence over being named
            // as another file's template only when the file's own node came first or later in the
            // loop.
            if (node.Role != SymbolRole.Plain && !string.IsNullOrEmpty(node.File))
                facts[RoleMap.Norm(node.File!)] = new(node.Role, node.RoleEvidence, node.RoleReason);
            // The pass records the pairing the view itself never names: this file's template IS another's,
            // whatever it calls itself here.
            foreach (var paired in node.AssociatedFiles)
                facts.TryAdd(RoleMap.Norm(paired), new(SymbolRole.Template, RoleEvidence.FileIdentity, "paired view template"));
        }
        return new RoleMap(facts);
    }

    /// <summary>One file's own architecture, read off the whole-project graph: the file, its direct
    /// neighbours, and the boundary nodes those neighbouring files reach.</summary>
    public RelationshipGraph GetFileArchitecture(ISymbolStore store, string filePath, StackReport? stack = null)
    {
        var project = GetProjectGraph(store, ProjectGraphScope.Files, stack);
        var byId = project.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        // Nodes without a path are found by their id.
        var fileIndex = new PathIndex<string>();
        // Two slash spellings of one path must land on one entry; PathIndex does the matching, and
        // a pathless node falls back to its id so a boundary id can still be the focus.
        foreach (var n in project.Nodes) fileIndex.Add(n.File is { Length: > 0 } f ? f : n.Id, n.Id);
        // An unknown path gives the empty graph rather than a graph without a focus.
        if (!fileIndex.TryGet(filePath, out var focusId)) return RelationshipGraph.Empty;

        // Direct neighbours of the focus, plus the boundary nodes its neighbouring files lead to.
        var keep = new HashSet<string>(StringComparer.Ordinal) { focusId };
        foreach (var edge in project.Edges)
        {
            if (edge.SourceId == focusId) keep.Add(edge.TargetId);
            else if (edge.TargetId == focusId) keep.Add(edge.SourceId);
        }
        // Boundary nodes reached directly from the focus are kept, but only file neighbours extend
        // the walk one more step; without this filter a boundary node's other callers would not be
        // pulled in, yet its boundary targets would still fan out.
        var directFileNeighbours = keep.Where(id => !IsBoundaryId(id)).ToHashSet(StringComparer.Ordinal);
        foreach (var edge in project.Edges)
            if (IsBoundaryId(edge.TargetId) && directFileNeighbours.Contains(edge.SourceId)) keep.Add(edge.TargetId);
        var nodes = keep.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        var edges = project.Edges.Where(e => keep.Contains(e.SourceId) && keep.Contains(e.TargetId)).ToList();

        // Front-facing nodes get the user in front of them: at the entry surfaces they lead into, else at the
        // node itself.
        var controllers = nodes.Where(n => n.Role is SymbolRole.Controller or SymbolRole.Component or SymbolRole.Template).ToList();
        if (controllers.Count > 0)
        {
            nodes.Add(new RelNode { Id = FlowUserId, Name = "User", Kind = "flow:user", Layer = 0, Detail = "outside the system" });
            var entering = edges.Where(e => BoundaryCatalog.IsEntrySurface(e.TargetId))
                                .GroupBy(e => e.SourceId, StringComparer.Ordinal)
                                .ToDictionary(g => g.Key, g => g.Select(e => e.TargetId).ToList(), StringComparer.Ordinal);
            // A set, so two controllers entering the same surface give one "uses" edge, not two.
            var served = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in controllers)
                served.UnionWith(entering.TryGetValue(c.Id, out var list) ? list : [c.Id]);
            foreach (var target in served)
                edges.Add(new RelEdge { SourceId = FlowUserId, TargetId = target, Kind = RelationKind.Touches, Label = "uses" });
        }
        // FocusLayering runs after the user node and its edges are added, so layering sees them
        // too; First cannot fail because focusId was put in keep first and came from the project
        // nodes.
        return FocusLayering.Apply(new RelationshipGraph { Focus = nodes.First(n => n.Id == focusId), Nodes = nodes, Edges = edges });
    }

    private const string FlowUserId = "user";

    /// <summary>
    /// What happens when this symbol changes: outbound effects and inbound dependencies as a multi-hop
    /// neighborhood. Resolved from the index by name — a `RelationshipService` is not bound to one file.
    /// </summary>
    public RelationshipGraph GetNeighborhood(ISymbolStore store, CodeSymbol symbol, RoleMap? roles = null)
    {
        var ctx = SymbolIndex.Build(store, roles);
        return new Builder(this, store, ctx, symbol).Build();
    }

    private sealed class Builder(RelationshipService svc, ISymbolStore store, SymbolIndex ctx, CodeSymbol symbol)
    {
        private readonly Dictionary<string, RelNode> nodes = new(StringComparer.Ordinal);
        private readonly List<RelEdge> edges = [];
        private readonly HashSet<string> seen = new(StringComparer.Ordinal);

        public RelationshipGraph Build()
        {
            var root = ctx.Make(symbol, true);
            Add(root);

            // Outbound effects — the shared call graph (name-based; resolves across files via the index).
            var graph = svc._callGraph.Build(store);
            var usage = svc._callGraph.GetUsage(graph, symbol);
            foreach (var call in usage.Callees.Take(PerBucketCap))
                Edge(root.Id, Ensure(call.SymbolFullName, call.Name), RelationKind.Calls, CondLabel(call.Conditions), call.Conditions);

            // Inbound dependencies
            foreach (var caller in usage.Callers.Take(PerBucketCap))
            {
                if (caller.SymbolFullName != null) Edge(Ensure(caller.SymbolFullName, caller.Name), root.Id, RelationKind.Calls, CondLabel(caller.Conditions), caller.Conditions);
            }

            // Creations — the references index knows every site in an indexed symbol that names this type.
            if (SymbolKindRules.IsTypeOrModule(symbol.Kind))
                foreach (var r in store.FindReferences(symbol.Name, 60))
                {
                    var fromFull = r.FromSymbolFullName;
                    // A reference from outside the indexed symbols or from the type itself is
                    // skipped, so only indexed callers become creation edges.
                    if (fromFull is null || fromFull == symbol.FullName || !ctx.ByFull.ContainsKey(fromFull)) continue;
                    var label = r.Conditions.Count > 0 ? CondLabel(r.Conditions) : "creates";
                    Edge(Ensure(fromFull, GraphNames.SimpleName(fromFull)), root.Id, RelationKind.Calls, label, r.Conditions);
                }

            // Structural relationships
            foreach (var baseType in symbol.BaseTypes)
            {
                var simple = GraphNames.SimpleName(baseType);
                var bt = ctx.ByName.GetValueOrDefault(simple)?.FirstOrDefault(d => SymbolKindRules.IsTypeOrModule(d.Kind));
                // A base type not in the index becomes an "ext:" node under its simple name; the
                // first type-like symbol with that simple name is taken, so same-named types in
                // different namespaces can mismatch.
                Edge(root.Id, Ensure(bt?.FullName, simple), RelationKind.InheritsFrom, "inherits");
            }

            int examined = 0;
            foreach (var other in ctx.Symbols)
            {
                // Counts only matches, so at most 24 subtypes are listed, but the scan can walk
                // every symbol to find them.
                if (examined >= PerBucketCap) break;
                if (other.FullName == symbol.FullName) continue;
                if (other.BaseTypes.Any(Matches)) { Edge(Ensure(other.FullName, other.Name), root.Id, RelationKind.InheritsFrom, "inherits"); examined++; }
            }

            if (SymbolKindRules.IsTypeOrModule(symbol.Kind))
            {
                int members = 0;
                foreach (var other in ctx.Symbols)
                {
                    if (members >= PerBucketCap) break;
                    if (other.ContainerFullName == symbol.FullName && (SymbolKindRules.IsTypeOrModule(other.Kind) || SymbolKindRules.IsCallable(other.Kind)))
                    { Edge(root.Id, Ensure(other.FullName, other.Name), RelationKind.Contains, "member"); members++; }
                }
            }

            var container = symbol.ContainerFullName;
            if (container is not null && ctx.ByFull.ContainsKey(container))
                Edge(Ensure(container, GraphNames.SimpleName(container)), root.Id, RelationKind.Contains, "member");

            foreach (var used in symbol.UsedTypes)
            {
                var resolved = ctx.ByName.GetValueOrDefault(GraphNames.SimpleName(used))?.FirstOrDefault(d => SymbolKindRules.IsTypeOrModule(d.Kind));
                if (resolved is not null && resolved.FullName != symbol.FullName)
                    Edge(root.Id, Ensure(resolved.FullName, GraphNames.SimpleName(used)), RelationKind.UsesType, "uses");
            }

            if (SymbolKindRules.IsTypeOrModule(symbol.Kind))
            {
                int users = 0;
                foreach (var other in ctx.Symbols)
                {
                    if (users >= PerBucketCap) break;
                    if (other.FullName != symbol.FullName && other.UsedTypes.Any(MatchesType))
                    { Edge(Ensure(other.FullName, other.Name), root.Id, RelationKind.UsesType, "uses"); users++; }
                }
            }

            return new RelationshipGraph { Focus = root, Nodes = [.. nodes.Values], Edges = edges };
        }

        private void Add(RelNode node) => nodes[node.Id] = node;

        /// <summary>The node id for a symbol: the indexed symbol when it resolves, else an external stand-in.</summary>
        private string Ensure(string? fullName, string name)
        {
            if (fullName != null && ctx.ByFull.TryGetValue(fullName, out var known))
            {
                var node = ctx.Make(known, false);
                nodes.TryAdd(node.Id, node);
                return node.Id;
            }
            // Unresolved names share one node per simple name, so two different external types
            // with the same short name collapse into one "ext:" node.
            var id = "ext:" + name;
            nodes.TryAdd(id, new RelNode { Id = id, Name = name, Kind = "external" });
            return id;
        }

        private void Edge(string src, string tgt, RelationKind kind, string label, IReadOnlyList<CallCondition>? conds = null)
        {
            // Self-edges are dropped here, so a recursive call or a type naming itself never draws
            // a loop on the root.
            if (src == tgt) return;
            // The key joins source, target, kind and label with NUL separators, so the same pair
            // can carry a "calls" and an "inherits" edge, or two calls with different condition
            // labels, but a repeat of all four is dropped.
            if (seen.Add($"{src}\0{tgt}\0{kind}\0{label}"))
                edges.Add(new RelEdge { SourceId = src, TargetId = tgt, Kind = kind, Label = label, Conditions = conds ?? Array.Empty<CallCondition>() });
        }

        private bool Matches(string b) => Eq(GraphNames.SimpleName(b), symbol.Name);
        private bool MatchesType(string t) => Eq(GraphNames.SimpleName(t), symbol.Name);
    }

    /// <summary>Every type that inherits / implements / extends the named base, from the symbol store.</summary>
    public IReadOnlyList<CodeSymbol> FindImplementations(ISymbolStore store, string typeName)
    {
        var simple = GraphNames.SimpleName(typeName);
        return store.AllSymbols()
            .Where(s => s.BaseTypes.Any(b => Eq(GraphNames.SimpleName(b), simple)))
            .OrderBy(s => s.FullName, StringComparer.Ordinal)
            .ToList();
    }

    private static string CondLabel(IReadOnlyList<CallCondition> conditions)
    {
        if (conditions.Count == 0) return string.Empty;
        var joined = string.Join(" ∧ ", conditions.Select(c => c.Label));
        // Cut at 60 characters with an ellipsis; e.g. a 75-character join shows its first 60 and
        // "…".
        return joined.Length > 60 ? joined[..60] + "…" : joined;
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);

    // ── project-wide — one consistent presentation ──

    public RelationshipGraph GetProjectGraph(ISymbolStore store, ProjectGraphScope scope, StackReport? stack = null)
    {
        var ctx = SymbolIndex.Build(store);
        // Any scope other than Classes or Functions falls back to Files.
        scope = scope is ProjectGraphScope.Classes or ProjectGraphScope.Functions ? scope : ProjectGraphScope.Files;
        bool byFile = scope == ProjectGraphScope.Files;
        var pool = scope switch
        {
            ProjectGraphScope.Files => ctx.Symbols.Where(s => !string.IsNullOrEmpty(s.FilePath)),
            ProjectGraphScope.Functions => ctx.Symbols.Where(s => SymbolKindRules.IsCallable(s.Kind)),
            _ => ctx.Symbols.Where(s => GraphNames.IsClassLike(s.Kind) || SymbolKindRules.IsCallable(s.Kind) && !ctx.IsInsideType(s)),
        };
        var symbols = pool.Where(s => !TestFiles.IsTest(s.FilePath)).ToList();
        var keyComparer = byFile ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // At file scope many symbols share one node id (their path) and keys compare
        // case-insensitively; at the other scopes each symbol is its own node.
        string NodeId(CodeSymbol s) => byFile ? s.FilePath : s.FullName;
        List<string>? fileOrder = null;
        int fileTotal = 0;
        var buckets = FileBuckets.Empty;
        if (byFile)
        {
            var weight = symbols.GroupBy(s => s.FilePath, keyComparer).ToDictionary(g => g.Key, g => g.Count(), keyComparer);
            var frontOverlay = StackSymbolOverlay.From(stack);
            bool wireConfig = stack?.Frameworks is { Count: > 0 };
            // Config files stay only when stack frameworks were found and the file is in the stack
            // language, since ConfigPass then wires them; XML, tests and generated files are
            // always dropped, and a file with neither symbols nor references stays only as an
            // entry or router file.
            bool keepLeaf(IndexedFile f) =>
                !TestFiles.IsTest(f.FilePath)
                && (wireConfig && ConfigPass.IsLanguageOf(stack!.Language, f.FilePath) || !ConfigFiles.IsConfig(f.FilePath)) && !f.FilePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && (!IsEmptyLeaf(f, weight) || frontOverlay.IsEntryFile(f.FilePath) || frontOverlay.IsRouterFile(f.FilePath))
                && !GeneratedFiles.IsGenerated(f.FilePath, GeneratedFiles.ReadHead);
            // ONE build of the app map and the tier map serves BOTH the per-file budget order below and every
            // node the passes emit — the two spellings of one file must not be two buckets, and two builds
            // could not agree, but one never disagrees with itself.
            var files = store.GetFiles().Where(keepLeaf).ToList();
            // The total is taken before the budget cut so the result can report how many nodes
            // existed, not just how many are shown.
            fileTotal = files.Count;
            buckets = FileBuckets.Build(stack?.Containers, files.Select(f => f.FilePath), keyComparer);
            // The weight is symbol count plus reference count, e.g. 5 symbols and 12 references
            // rank at 17; the budget keeps at most 600 files spread over the app buckets.
            files = NodeBudget.Select(files, ProjectNodeCap, f => weight.GetValueOrDefault(f.FilePath) + f.ReferenceCount, f => buckets.AppOf(f.FilePath), buckets.Keys);
            fileOrder = files.Select(f => f.FilePath).ToList();
        }
        else
        {
            buckets = FileBuckets.Build(stack?.Containers, symbols.Select(s => s.FilePath), keyComparer);
            // Over budget, the symbols holding the most members are kept, spread across the buckets.
            if (symbols.Count > ProjectNodeCap)
            {
                // Set only when the cut happens; left at zero, the total is computed from the
                // nodes instead.
                fileTotal = symbols.Count;
                symbols = NodeBudget.Select(symbols, ProjectNodeCap, s => ctx.MemberCounts.GetValueOrDefault(s.FullName), s => buckets.AppOf(s.FilePath), buckets.Keys);
            }
        }
        // At file scope fileOrder is always set, so the kept files are exactly the budgeted file
        // list, including files that own no symbols.
        var keptFiles = byFile ? new HashSet<string>((fileOrder ?? symbols.Select(s => s.FilePath)), keyComparer) : new HashSet<string>(symbols.Select(NodeId), keyComparer);

        var fileSymbols = new Dictionary<string, List<CodeSymbol>>(keyComparer);
        foreach (var s in symbols)
        {
            var fid = NodeId(s);
            if (!fileSymbols.TryGetValue(fid, out var acc)) fileSymbols[fid] = acc = [];
            acc.Add(s);
        }

        var nodes = new Dictionary<string, RelNode>(keyComparer);
        if (byFile)
        {
            var indexedByPath = store.GetFiles().GroupBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var id in keptFiles)
            {
                // A kept file can own no symbols (an entry file, or one kept only for references);
                // it still gets a node, with zero count and no structure.
                var owned = fileSymbols.GetValueOrDefault(id) ?? [];
                nodes[id] = new RelNode
                {
                    Id = id, Name = Path.GetFileName(id), Kind = "File", File = id, Line = 1,
                    Detail = FileNodeDetail(owned.Count, indexedByPath.GetValueOrDefault(id)?.Language),
                    Structure = StructureOf(id, owned, ctx),
                };
            }
        }
        else
        {
            // TryAdd keeps the first symbol when two share a full name.
            foreach (var s in symbols) nodes.TryAdd(s.FullName, ctx.Make(s, false));
        }

        var pc = new Graph.GraphBuildContext(ctx, byFile, keyComparer, keptFiles, nodes, fileSymbols, stack, buckets);

        // Pass order matters: code edges come first, the seam and endpoint passes build on them,
        // then infrastructure nodes are added from counts the earlier passes filled, before
        // boundary facts and role tagging read the node set.
        CodeEdgePass.Run(pc, store, _callGraph, symbols);

        // The seam pass closes the client→server walk across files; consumed endpoints follow.
        SeamPass.Run(pc, store, symbols);
        ConsumedEndpointPass.Run(pc, symbols);

        // Infrastructure adapter nodes appear only when at least one owned declaration/neighbor led to each.
        foreach (var (id, n) in pc.InfraCounts)
            nodes[id] = new RelNode { Id = id, Name = InfraName(id), Kind = id, Detail = InfraDetail(id, n) };
        BoundaryFactsPass.Run(pc);

        // Template pairing merges only apply to file nodes, and must run before roles are tagged
        // structurally.
        if (byFile) RolePass.MergeTemplatePairings(pc);
        RolePass.TagRolesStructurally(pc);
        MiddlewarePass.Run(pc);
        EntityPass.Run(pc);
        ConfigPass.Run(pc);
        PlatformPass.Run(store, pc);

        var focus = new RelNode { Id = string.Empty, Name = string.Empty, Kind = "Unknown" };
        var projectNodes = nodes.Values.ToList();
        var infraNodes = projectNodes.Count(n => n.Id.StartsWith("infra:", StringComparison.Ordinal));
        // Infrastructure nodes are counted apart so they are added once whether or not the file
        // total came from the budget.
        return new RelationshipGraph { Focus = focus, Nodes = projectNodes, Edges = pc.Edges, WholeProject = true, TotalNodes = (fileTotal == 0 ? projectNodes.Count - infraNodes : fileTotal) + infraNodes };
    }

    private static bool IsEmptyLeaf(IndexedFile f, Dictionary<string, int> symbolWeight)
        => symbolWeight.GetValueOrDefault(f.FilePath) == 0 && f.ReferenceCount == 0;

    // ── file node synthesis ──

    /// <summary>A file node's own shape — only when it owns something, so an asset reference file carries none.</summary>
    private static NodeStructure? StructureOf(string path, List<CodeSymbol> owned, SymbolIndex index)
    {
        if (owned.Count == 0) return null;
        int types = 0, methods = 0;
        foreach (var s in owned)
        {
            if (SymbolKindRules.IsTypeOrModule(s.Kind)) types++;
            else if (SymbolKindRules.IsCallable(s.Kind)) methods++;
        }
        return new(types, methods, PrimaryTypeOf(path, owned, index));
    }

    /// <summary>A name folded for comparison: letters and digits only, lower case ("user-service" ~ "UserService").</summary>
    private static string Stem(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>The type a file is ABOUT: the one named after it, else the one holding most members.</summary>
    private static string PrimaryTypeOf(string path, List<CodeSymbol> owned, SymbolIndex index)
    {
        var stem = Stem(Path.GetFileNameWithoutExtension(path));
        CodeSymbol? best = null;
        // Starts at -1 so a type with zero members still becomes best when none match the stem.
        int bestWeight = -1;
        foreach (var s in owned)
        {
            if (!SymbolKindRules.IsTypeOrModule(s.Kind)) continue;
            // A type named after the file wins at once, over any member count; an empty stem
            // disables this match.
            if (stem.Length > 0 && Stem(s.Name) == stem) return s.Name;
            int weight = index.MemberCounts.GetValueOrDefault(s.FullName);
            if (weight > bestWeight) { best = s; bestWeight = weight; }
        }
        return best?.Name ?? string.Empty;
    }

    /// <summary>The detail line carries the symbol count AND the language, dot‑separated.</summary>
    private static string FileNodeDetail(int symbolCount, string? language)
    {
        var count = $"{symbolCount} symbol{(symbolCount == 1 ? "" : "s")}";
        return string.IsNullOrEmpty(language) ? count : $"{language} · {count}";
    }

    private static string InfraName(string id) => BoundaryCatalog.NameOf(id);

    private static string InfraDetail(string id, int n) => BoundaryCatalog.DetailOf(id, n);

    /// <summary>Whether the id names a boundary node rather than a file or symbol.</summary>
    internal static bool IsBoundaryId(string id) => BoundaryCatalog.IsBoundaryId(id);
}
