namespace NorlaRix.Core.GitDiff;

using System.Security.Cryptography;
using System.Text;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Git;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Relationships.Boundaries;
using NorlaRix.Core.Stacks;

/// <summary>
/// Read-only structural diff between two commits. Every graph is built from the same
/// <see cref="IRelationshipService"/> a browsed project uses, so the architecture view looks like
/// the architecture view. The only new mechanism is overlaying change status onto that graph.
/// </summary>
public sealed class GitDiffService : IGitDiffService
{
    private readonly IGitService _git;
    private readonly ICodeIndexService _index;
    private readonly ISymbolStoreFactory _stores;
    private readonly IRelationshipService _relationships;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, GraphDiff> _cache = new();
    private readonly SemaphoreSlim _buildLock = new(1, 1);

    /// <summary>git's well-known empty tree — a stable anchor for "the first commit" (a root
    /// commit has no parent to diff against). Its index is simply an empty snapshot.</summary>
    public const string EmptyTreeHash = "4b825dc642cb6eb9a060e54bf8d69288fbee4904";

    private const int MaxConnectionChanges = 300;
    private const int HubDependentFloor = 3;
    private const int MaxHubs = 5;

    public GitDiffService(IGitService git, ICodeIndexService index, ISymbolStoreFactory stores, IRelationshipService relationships)
    { _git = git; _index = index; _stores = stores; _relationships = relationships; }

    public async Task<GraphDiff> DiffCommitsAsync(string repositoryPath, string fromHash, string toHash, bool analyzeMerge = false,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Unusable input, including the same hash on both sides, returns an empty diff at once and
        // is never cached.
        if (!_git.IsAvailable || !_git.IsRepository(repositoryPath) || string.IsNullOrWhiteSpace(fromHash) || string.IsNullOrWhiteSpace(toHash)
             || string.Equals(fromHash, toHash, StringComparison.Ordinal))
            return GraphDiff.Empty(fromHash, toHash);

        // analyzeMerge changes the *content* (it adds Merge), so a preview and a full result
        // for the same pair must be cached independently — otherwise whichever lands first wins.
        var key = CacheKey(repositoryPath, fromHash, toHash, analyzeMerge);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // One lock serialises builds for every repository and pair, so two builds never index at
        // the same time. A wait cancelled here throws before the try, so Release is never called
        // for a lock that was not taken.
        await _buildLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the lock, because a caller that waited may find the pair already
            // built by the one ahead of it.
            if (_cache.TryGetValue(key, out cached)) return cached;
            var built = await BuildAsync(repositoryPath, fromHash, toHash, analyzeMerge, progress, cancellationToken).ConfigureAwait(false);
            // A build that throws or comes back empty (a commit could not be checked out) is
            // never stored, so the next call builds it again.
            if (!built.IsEmpty) _cache[key] = built;
            return built;
        }
        finally { _buildLock.Release(); }
    }

    private async Task<GraphDiff> BuildAsync(string repo, string from, string to, bool analyzeMerge, IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report($"Indexing {Short(from)}…");
        var storeFrom = await EnsureIndexAsync(repo, from, ct).ConfigureAwait(false);
        // Both stores are disposed on every path, including cancellation and a null store. Nothing
        // returned from here may still reference them.
        try
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"Indexing {Short(to)}…");
            var storeTo = await EnsureIndexAsync(repo, to, ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                if (storeFrom is null || storeTo is null) return GraphDiff.Empty(from, to);
                progress?.Report("Comparing…");
                // The token given to Task.Run only stops the work from starting. Once Compare is
                // running, it does not observe cancellation.
                var diff = await Task.Run(() => Compare(repo, from, to, storeFrom, storeTo), ct).ConfigureAwait(false);
                if (analyzeMerge)
                {
                    progress?.Report("Checking for conflicts…");
                    var merge = await Task.Run(() => _git.AnalyzeMerge(repo, from, to), ct).ConfigureAwait(false);
                    // The diff is copied with Merge set. Its key differs from the preview's, so
                    // both can sit in the cache.
                    diff = diff with { Merge = merge };
                }
                return diff;
            }
            finally { storeTo?.Dispose(); }
        }
        finally { storeFrom?.Dispose(); }
    }

    /// <summary>Snapshot index for a commit, stored per repository and hash. A store that already
    /// holds files is reused; otherwise the commit is checked out into a temporary worktree,
    /// indexed, and the worktree removed again. The empty tree is never indexed.</summary>
    private async Task<ISymbolStore?> EnsureIndexAsync(string repo, string hash, CancellationToken ct)
    {
        var store = _stores.Open(StorePathFor(repo, hash));
        // The empty tree has nothing to check out. Its freshly opened store stays empty and stands
        // for "nothing before".
        if (hash == EmptyTreeHash) return store;
        // Reuse rests only on the store holding at least one file. A commit whose index comes out
        // empty is therefore indexed again on every build.
        if (store.GetStats().Files > 0) return store;

        GitWorktree? worktree;
        try { worktree = await _git.AddWorktreeAsync(repo, hash, ct).ConfigureAwait(false); }
        catch { store.Dispose(); throw; }
        // Without a worktree the store is closed here and null returned, and the caller then
        // reports an empty diff.
        if (worktree is null)
        {
            store.Dispose();
            return null;
        }
        try
        {
            // The worktree is removed even when indexing throws or is cancelled; the store is
            // closed then too, as the caller only closes a store it is given.
            await Task.Run(() => _index.IndexRepository(worktree.Path, store, null, ct), ct).ConfigureAwait(false);
        }
        catch { store.Dispose(); throw; }
        finally { _git.RemoveWorktree(repo, worktree); }
        return store;
    }

    private GraphDiff Compare(string repo, string from, string to, ISymbolStore storeFrom, ISymbolStore storeTo)
    {
        // Project graph at file level (Files scope) for each revision. Diff endpoints are concrete
        // files, so a coarser rollup would hide exactly the connections the diff exists to show.
        var wtFrom = GitService.WorktreeRootFor(repo, from);
        var wtTo = GitService.WorktreeRootFor(repo, to);
        // Symbol and node paths are absolute paths inside each commit's own worktree. Relating
        // them to that root gives both commits the same repository-relative ids.
        var (nodesFrom, edgesFrom) = Normalize(_relationships.GetProjectGraph(storeFrom, ProjectGraphScope.Files, null), wtFrom);
        var (nodesTo, edgesTo) = Normalize(_relationships.GetProjectGraph(storeTo, ProjectGraphScope.Files, null), wtTo);
        var edgeKeysFrom = edgesFrom.Select(EdgeKey).ToHashSet(StringComparer.Ordinal);
        var edgeKeysTo = edgesTo.Select(EdgeKey).ToHashSet(StringComparer.Ordinal);

        var files = _git.GetChangedFiles(repo, from, to);
        var addedFiles = files.Where(c => c.Kind == GitFileChangeKind.Added).Select(c => Rel(c.Path)).ToHashSet(RelCmp);
        var deletedFiles = files.Where(c => c.Kind == GitFileChangeKind.Deleted).Select(c => Rel(c.Path)).ToHashSet(RelCmp);
        // Renamed files count as content changes. Change kinds other than these four are not
        // reported.
        var contentFiles = files.Where(c => c.Kind is GitFileChangeKind.Modified or GitFileChangeKind.Renamed)
            .Select(c => Rel(c.Path)).ToHashSet(RelCmp);
        // A renamed file's earlier side is read under its old path. Paths that differ only in case
        // are one file here, as in contentFiles, so the first rename of them is kept.
        var oldPaths = files.Where(c => c.Kind == GitFileChangeKind.Renamed && c.OldPath != null)
            .DistinctBy(c => Rel(c.Path), RelCmp).ToDictionary(c => Rel(c.Path), c => Rel(c.OldPath!), RelCmp);

        var changes = new List<CodeChange>();
        var involved = new Dictionary<string, ChangeStatus>(RelCmp);
        var fileCache = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each side of each file is read from git at most once per comparison, however many
        // changes show it. The NUL separator keeps a hash and a path from forming another pair's
        // key.
        string ReadSide(string hash, string rel) => fileCache.TryGetValue(hash + "\0" + rel, out var c) ? c : fileCache[hash + "\0" + rel] = _git.GetFileAtCommit(repo, hash, rel);

        // Files are visited in sorted order because the final sort is stable: changes with an
        // equal kind and title keep this order.
        foreach (var rel in addedFiles.OrderBy(x => x, RelCmp))
        {
            Mark(involved, rel, ChangeStatus.Added);
            changes.Add(new CodeChange { Kind = ChangeKind.FileAdded, Status = ChangeStatus.Added,
                Title = Path.GetFileName(rel), Detail = rel, RelativePath = rel, NodeId = rel, AfterCode = WholeFile(ReadSide(to, rel)) });
        }
        foreach (var rel in deletedFiles.OrderBy(x => x, RelCmp))
        {
            Mark(involved, rel, ChangeStatus.Removed);
            changes.Add(new CodeChange { Kind = ChangeKind.FileDeleted, Status = ChangeStatus.Removed,
                Title = Path.GetFileName(rel), Detail = rel, RelativePath = rel, NodeId = rel, BeforeCode = WholeFile(ReadSide(from, rel)) });
        }

        var symbolsBefore = SymbolsByFile(storeFrom, wtFrom);
        var symbolsAfter = SymbolsByFile(storeTo, wtTo);

        foreach (var rel in contentFiles.OrderBy(x => x, RelCmp))
        {
            var old = oldPaths.GetValueOrDefault(rel, rel);
            var before = CallablesByFullName(symbolsBefore.GetValueOrDefault(old));
            var after = CallablesByFullName(symbolsAfter.GetValueOrDefault(rel));
            var anySymbolChange = false;

            // Callables are grouped by full name, so overloads share one entry. Adding a second
            // overload of an existing name shows as that name modified, because its joined bodies
            // differ, not as a function added.
            foreach (var (fullName, syms) in after.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (!before.ContainsKey(fullName))
                {
                    anySymbolChange = true;
                    Mark(involved, rel, ChangeStatus.Modified);
                    changes.Add(FunctionChange(ChangeKind.FunctionAdded, ChangeStatus.Added, rel, syms, string.Empty, Bodies(ReadSide(to, rel), syms)));
                }
            foreach (var (fullName, syms) in before.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (!after.ContainsKey(fullName))
                {
                    anySymbolChange = true;
                    Mark(involved, rel, ChangeStatus.Modified);
                    changes.Add(FunctionChange(ChangeKind.FunctionDeleted, ChangeStatus.Removed, rel, syms, Bodies(ReadSide(from, old), syms), string.Empty));
                }
            foreach (var (fullName, after1) in after.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (before.TryGetValue(fullName, out var before1))
                {
                    var b = Bodies(ReadSide(from, old), before1);
                    var a = Bodies(ReadSide(to, rel), after1);
                    if (NormalizeBody(b) == NormalizeBody(a)) continue;   // formatting-only: real diff tools hide these
                    anySymbolChange = true;
                    Mark(involved, rel, ChangeStatus.Modified);
                    changes.Add(FunctionChange(ChangeKind.FunctionModified, ChangeStatus.Modified, rel, after1, b, a));
                }

            if (!anySymbolChange)
            {
                // Content changed but no symbol did (imports, comments, constants outside any
                // symbol): still worth a node change so it isn't reported as zero-touch.
                Mark(involved, rel, ChangeStatus.Modified);
                changes.Add(new CodeChange { Kind = ChangeKind.FileModified, Status = ChangeStatus.Modified,
                    Title = Path.GetFileName(rel), Detail = old == rel ? rel : $"{old} → {rel}", RelativePath = rel, NodeId = rel,
                    BeforeCode = WholeFile(ReadSide(from, old)), AfterCode = WholeFile(ReadSide(to, rel)) });
            }
        }

        // Connections added or removed between nodes that are not themselves added or deleted
        // files. Endpoints untouched otherwise are marked as context so the viewer shows the
        // connection, not just its endpoint.
        var connectionChanges = 0;
        // Added connections are counted before removed ones against one shared cap of 300. A
        // change that adds 300 connections therefore reports no removed ones at all.
        foreach (var kv in edgesTo.Where(e => !edgeKeysFrom.Contains(EdgeKey(e))))
            AddConnectionChange(kv, ChangeStatus.Added);
        foreach (var kv in edgesFrom.Where(e => !edgeKeysTo.Contains(EdgeKey(e))))
            AddConnectionChange(kv, ChangeStatus.Removed);

        // && binds tighter than ||. Infrastructure ids always count; file ids count unless the
        // file was added or deleted.
        bool IsGraphNode(string id) =>
            id.StartsWith("infra:", StringComparison.Ordinal) || !addedFiles.Contains(id) && !deletedFiles.Contains(id);

        string NodeLabel(string id) =>
            nodesTo.GetValueOrDefault(id)?.Name
            ?? nodesFrom.GetValueOrDefault(id)?.Name
            ?? (id.StartsWith("infra:", StringComparison.Ordinal) ? id : Path.GetFileName(id));

        void AddConnectionChange(NormEdge e, ChangeStatus status)
        {
            // Edges rejected by the filter below return before the counter moves, so only reported
            // connections use up the cap.
            if (connectionChanges >= MaxConnectionChanges) return; // runaway cycles must not render as hundreds of rows
            if (!IsGraphNode(e.Src) || !IsGraphNode(e.Tgt)) return; // added/deleted files are already reported as such
            connectionChanges++;
            // MarkContext never downgrades a node already marked Added, Removed or Modified.
            MarkContext(involved, e.Src);
            MarkContext(involved, e.Tgt);
            // The code shown is the source file, or the target when the source is infrastructure;
            // none when both ends are infrastructure.
            string? anchorRel = IsInfraId(e.Src) ? (IsInfraId(e.Tgt) ? null : e.Tgt) : e.Src;
            changes.Add(new CodeChange
            {
                Kind = status == ChangeStatus.Added ? ChangeKind.ConnectionAdded : ChangeKind.ConnectionRemoved,
                Status = status,
                Title = $"{NodeLabel(e.Src)} → {NodeLabel(e.Tgt)}",
                Detail = LabelForKind(e.Kind),
                NodeId = e.Src, TargetNodeId = e.Tgt,
                RelativePath = anchorRel,
                BeforeCode = anchorRel is null ? string.Empty : WholeFile(ReadSide(from, anchorRel)),
                AfterCode = anchorRel is null ? string.Empty : WholeFile(ReadSide(to, anchorRel)),
            });
        }

        // The rendered graph holds only involved nodes, meaning changed files plus the endpoints
        // of reported connections.
        var graph = BuildRenderGraph(nodesFrom, nodesTo, edgesFrom, edgesTo, edgeKeysFrom, edgeKeysTo, involved);

        var ordered = changes
            .OrderBy(c => KindOrder(c.Kind))
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Computed eagerly so the cached result holds no reference to the stores.
        var insight = BuildInsight(
            new HashSet<string>(addedFiles.Concat(deletedFiles).Concat(contentFiles), RelCmp),
            nodesFrom, nodesTo, edgesFrom, edgesTo, edgeKeysFrom, edgeKeysTo);

        return new GraphDiff
        {
            FromHash = from, ToHash = to, Graph = graph, Changes = ordered,
            Summary = DiffSummary.From(ordered), Insight = insight
        };
    }

    /// <summary>How the touched files distribute across the project's own structure: role facets,
    /// consumed service boundaries and hubs. The hub list is capped.</summary>
    private static CommitInsight BuildInsight(
        HashSet<string> touched,
        Dictionary<string, RelNode> nodesFrom,
        Dictionary<string, RelNode> nodesTo,
        List<NormEdge> edgesFrom,
        List<NormEdge> edgesTo,
        HashSet<string> edgeKeysFrom,
        HashSet<string> edgeKeysTo)
    {
        // With no touched files the insight is empty, even if some edges changed.
        if (touched.Count == 0) return CommitInsight.Empty;

        var roles = new Dictionary<SymbolRole, int>();
        var uncategorised = 0;
        var testFiles = 0;
        var productionFiles = 0;
        foreach (var rel in touched)
        {
            // Every touched file lands in exactly one of the two counts, so test plus production
            // equals the touched count.
            if (TestFiles.IsTest(rel)) testFiles++; else productionFiles++;
            // A changed file absent from both graphs has no role either way — count it rather
            // than dropping it from the picture.
            var node = nodesTo.GetValueOrDefault(rel) ?? nodesFrom.GetValueOrDefault(rel);
            if (node is null || node.Role == SymbolRole.Plain) { uncategorised++; continue; }
            roles[node.Role] = roles.GetValueOrDefault(node.Role) + 1;
        }

        // Boundaries reachable through the changed edges, counted as *changes* — one per added
        // or removed edge.
        var boundaries = new Dictionary<string, (int Added, int Removed)>(StringComparer.Ordinal);
        void TouchBoundary(string id, bool added)
        {
            if (!id.StartsWith("infra:", StringComparison.Ordinal)) return;
            var current = boundaries.GetValueOrDefault(id);
            boundaries[id] = added ? (current.Added + 1, current.Removed) : (current.Added, current.Removed + 1);
        }
        // Each changed edge counts at every infrastructure end. Example: an added a.ts→infra:x
        // edge and a removed b.ts→infra:x edge give infra:x 1 added and 1 removed.
        foreach (var e in edgesTo.Where(e => !edgeKeysFrom.Contains(EdgeKey(e)))) { TouchBoundary(e.Src, true); TouchBoundary(e.Tgt, true); }
        foreach (var e in edgesFrom.Where(e => !edgeKeysTo.Contains(EdgeKey(e)))) { TouchBoundary(e.Src, false); TouchBoundary(e.Tgt, false); }

        // Hubs among the touched files: distinct dependents in the newer revision, ignoring
        // self-edges and infrastructure targets.
        var dependents = new Dictionary<string, HashSet<string>>(RelCmp);
        foreach (var e in edgesTo)
        {
            // Dependents are distinct source files, so two edges of different kinds from the same
            // file count once.
            if (e.Src == e.Tgt || e.Tgt.StartsWith("infra:", StringComparison.Ordinal)) continue;
            if (!dependents.TryGetValue(e.Tgt, out var set)) dependents[e.Tgt] = set = new(RelCmp);
            set.Add(e.Src);
        }
        // Example: a touched file used by four distinct files in the newer revision has 4
        // dependents and passes the floor of 3. A deleted file has no dependents there and never
        // appears. At most five hubs are kept, with ties broken by path.
        var hubs = touched.Select(rel => new HubTouch(Path.GetFileName(rel), rel, dependents.GetValueOrDefault(rel)?.Count ?? 0))
            .Where(h => h.Dependents >= HubDependentFloor)
            .OrderByDescending(h => h.Dependents).ThenBy(h => h.RelativePath, RelCmp).Take(MaxHubs).ToList();

        return new CommitInsight
        {
            // Ordinal on the name too: `Dictionary` enumeration order is not stable run-to-run
            // within a build, and equal counts must not shuffle between refreshes.
            Roles = roles.Select(kv => new RoleTouch(kv.Key, kv.Value)).OrderByDescending(r => r.Count).ThenBy(r => r.Role.ToString(), StringComparer.Ordinal).ToList(),
            UncategorisedFiles = uncategorised,
            Boundaries = boundaries.Select(kv => new BoundaryTouch(kv.Key, InfraName(kv.Key), kv.Value.Added, kv.Value.Removed))
                .OrderByDescending(b => b.ConnectionsAdded + b.ConnectionsRemoved).ThenBy(b => b.Name, StringComparer.Ordinal).ToList(),
            Hubs = hubs,
            TestFilesChanged = testFiles,
            ProductionFilesChanged = productionFiles,
        };
    }

    private static string InfraName(string infraId) => BoundaryCatalog.NameOf(infraId);

    private static RelationshipGraph BuildRenderGraph(
        Dictionary<string, RelNode> nodesFrom, Dictionary<string, RelNode> nodesTo,
        List<NormEdge> edgesFrom, List<NormEdge> edgesTo,
        HashSet<string> edgeKeysFrom, HashSet<string> edgeKeysTo,
        Dictionary<string, ChangeStatus> involved)
    {
        var nodes = new Dictionary<string, RelNode>(RelCmp);
        foreach (var (id, change) in involved)
        {
            var basis = nodesTo.GetValueOrDefault(id) ?? nodesFrom.GetValueOrDefault(id);
            var isInfra = id.StartsWith("infra:", StringComparison.Ordinal);
            nodes[id] = (basis ?? new RelNode
            {
                Id = id, Name = Path.GetFileName(id), Kind = isInfra ? id : "File", File = id
            }) with { Id = id, File = isInfra ? null : id, Change = change };
        }

        var edges = new List<RelEdge>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void AddEdge(NormEdge e, ChangeStatus change)
        {
            // Only edges whose two ends are drawn nodes are kept, and self-edges are never drawn.
            if (!nodes.ContainsKey(e.Src) || !nodes.ContainsKey(e.Tgt) || e.Src == e.Tgt) return;
            if (!seen.Add(EdgeKey(e))) return;
            edges.Add(new RelEdge { SourceId = e.Src, TargetId = e.Tgt, Kind = e.Kind, Label = e.Label, Change = change });
        }
        // Changed first so a pair present in both revisions is drawn as changed.
        foreach (var e in edgesTo.Where(e => !edgeKeysFrom.Contains(EdgeKey(e)))) AddEdge(e, ChangeStatus.Added);
        foreach (var e in edgesFrom.Where(e => !edgeKeysTo.Contains(EdgeKey(e)))) AddEdge(e, ChangeStatus.Removed);
        // Unchanged edges come from the newer revision. Pairs already added above keep their
        // changed status.
        foreach (var e in edgesTo) AddEdge(e, ChangeStatus.None);

        return new RelationshipGraph
        {
            Focus = new RelNode { Id = string.Empty, Name = string.Empty, Kind = "Unknown" },
            Nodes = nodes.Values.ToList(),
            Edges = edges,
            WholeProject = true,
        };
    }

    private static bool IsInfraId(string id) => id.StartsWith("infra:", StringComparison.Ordinal);

    /// <summary>Edge endpoints are normalized to git-relative paths for the node-id file nodes and
    /// left as-is for infrastructure/container ids, so the two commits' graphs share an id space.</summary>
    private static (Dictionary<string, RelNode> Nodes, List<NormEdge> Edges) Normalize(RelationshipGraph g, string root)
    {
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        var nodes = new Dictionary<string, RelNode>(RelCmp);
        foreach (var n in g.Nodes)
        {
            // File nodes are keyed by their relative path, taken from File or else Id; all other
            // kinds keep their id. Two raw nodes that differ only in case share one entry, and the
            // later one wins.
            var normalized = n.Kind == "File" ? RelTo(root, n.File ?? n.Id) : n.Id;
            mapping[n.Id] = normalized;
            nodes[normalized] = n;
        }
        var edges = new List<NormEdge>();
        foreach (var e in g.Edges)
        {
            // Edges naming a node absent from this graph are dropped.
            if (!mapping.TryGetValue(e.SourceId, out var src) || !mapping.TryGetValue(e.TargetId, out var tgt)) continue;
            edges.Add(new NormEdge(src, tgt, e.Kind, e.Label));
        }
        return (nodes, edges);
    }

    private static Dictionary<string, List<CodeSymbol>> SymbolsByFile(ISymbolStore store, string root)
    {
        var map = new Dictionary<string, List<CodeSymbol>>(RelCmp);
        foreach (var s in store.AllSymbols())
        {
            var rel = RelTo(root, s.FilePath);
            if (!map.TryGetValue(rel, out var list)) map[rel] = list = new();
            list.Add(s);
        }
        return map;
    }

    /// <summary>Callables only — types, enums and fields are too coarse on their own to be
    /// "functions changed"; a change to them surfaces through the file change + graph edges.</summary>
    private static Dictionary<string, List<CodeSymbol>> CallablesByFullName(List<CodeSymbol>? syms)
    {
        var map = new Dictionary<string, List<CodeSymbol>>(StringComparer.Ordinal);
        foreach (var s in syms ?? Enumerable.Empty<CodeSymbol>())
            if (s.Kind is SymbolKind.Method or SymbolKind.Constructor or SymbolKind.Function)
            {
                if (!map.TryGetValue(s.FullName, out var list)) map[s.FullName] = list = new();
                list.Add(s);
            }
        return map;
    }

    private static CodeChange FunctionChange(ChangeKind kind, ChangeStatus status, string rel, List<CodeSymbol> syms, string before, string after)
    {
        // A list is only created when a symbol is added to it, so syms always has at least one
        // element.
        var primary = syms[0];
        var lines = syms.Sum(s => Math.Max(1, s.EndLine - s.StartLine + 1));
        return new CodeChange
        {
            Kind = kind, Status = status, Title = primary.FullName,
            Detail = $"{primary.Kind} · {lines} line{(lines == 1 ? "" : "s")}",
            RelativePath = rel, NodeId = rel, BeforeCode = before, AfterCode = after,
            // Extension-only hint for the keyword tokenizer — never a tree-sitter grammar id.
            GrammarHint = ScriptHint(rel),
        };
    }

    /// <summary>For `.vue` / `.svelte`, function slices are script-block bodies, so they are
    /// hinted as TypeScript; everything else uses its own extension.</summary>
    private static string ScriptHint(string rel)
    {
        if (rel.EndsWith(".vue", StringComparison.OrdinalIgnoreCase)
            || rel.EndsWith(".svelte", StringComparison.OrdinalIgnoreCase))
            return ".ts";
        return System.IO.Path.GetExtension(rel);
    }

    private const int CodeCap = 400;
    /// <summary>Whole-file panes are capped so a generated 20k-line file can't bind the UI; the
    /// cut is marked with a trailing ellipsis line.</summary>
    private const int FileCodeCap = 800;

    private static string Bodies(string content, List<CodeSymbol> syms)
    {
        if (string.IsNullOrEmpty(content)) return string.Empty;
        // Only CRLF is folded to LF; a bare CR stays inside its line.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        var parts = syms.OrderBy(s => s.StartLine).Select(s => Slice(lines, s.StartLine, s.EndLine, CodeCap));
        // Slices follow source order and are separated by one blank line, with empty slices
        // dropped.
        return string.Join("\n\n", parts.Where(p => p.Length > 0));
    }

    private static string Slice(string[] lines, int startLine, int endLine, int cap)
    {
        if (lines.Length == 0) return string.Empty;
        // Example: in a 50-line file, a symbol reported at 0–70 is clamped to 1–50. An end before
        // the start yields the start line alone.
        var start = Math.Clamp(startLine, 1, lines.Length);
        var end = Math.Clamp(endLine < start ? start : endLine, start, lines.Length);
        // Example: a 450-line symbol against a cap of 400 keeps its first 400 lines and gains a
        // closing "…" line.
        var count = Math.Min(end - start + 1, cap);
        // Only mark it cut when the symbol genuinely doesn't fit.
        var text = string.Join('\n', lines.Skip(start - 1).Take(count));
        return (end - start + 1) <= cap ? text : text + "\n…";
    }

    private static string WholeFile(string content)
    {
        if (string.IsNullOrEmpty(content)) return string.Empty;
        var lines = content.Replace("\r\n", "\n").Split('\n');
        return lines.Length <= FileCodeCap
            ? string.Join('\n', lines)
            : string.Join('\n', lines.Take(FileCodeCap)) + $"\n…";
    }

    /// <summary>Trailing whitespace ignored and surrounding blank lines ignored — a function whose
    /// only change is formatting or a newline at the end of the file is not a change anyone asked about.</summary>
    private static string NormalizeBody(string body) =>
        string.Join('\n', body.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd())).Trim();

    /// <summary>Sets a node's change status; the latest call wins.</summary>
    private static void Mark(Dictionary<string, ChangeStatus> map, string id, ChangeStatus status) => map[id] = status;

    /// <summary>Keeps a node for drawing without a change status, unless it already has one.</summary>
    private static void MarkContext(Dictionary<string, ChangeStatus> map, string id)
    {
        if (!map.ContainsKey(id)) map[id] = ChangeStatus.None;
    }

    /// <summary>
    /// Keys are lower-cased to match the case-insensitive RelCmp on node ids. The label is not part
    /// of the key, so a change to the label alone counts as neither an added nor a removed
    /// connection. The 0x1F separator keeps one path's end from running into the next path.
    /// </summary>
    private static string EdgeKey(NormEdge e) => $"{e.Src.ToLowerInvariant()}\u001f{e.Tgt.ToLowerInvariant()}\u001f{(int)e.Kind}";

    private static string LabelForKind(RelationKind kind) => kind switch
    {
        RelationKind.Calls => "calls",
        RelationKind.InheritsFrom => "inherits",
        RelationKind.Contains => "contains",
        RelationKind.UsesType => "uses type",
        RelationKind.Touches => "touches",
        _ => string.Empty
    };

    /// <summary>
    /// Files come first, then functions, then connections; any other kind sorts last.
    /// </summary>
    private static int KindOrder(ChangeKind kind) => kind switch
    {
        ChangeKind.FileAdded => 0, ChangeKind.FileDeleted => 1,
        ChangeKind.FunctionAdded => 2, ChangeKind.FunctionDeleted => 3, ChangeKind.FunctionModified => 4, ChangeKind.FileModified => 5,
        ChangeKind.ConnectionAdded => 6, ChangeKind.ConnectionRemoved => 7,
        _ => 8
    };

    private static string RelTo(string root, string absolutePath) =>
        PathPolicy.ToGitPath(Path.GetRelativePath(root, absolutePath));

    /// <summary>git diff always emits `/`-separated paths, on every OS.</summary>
    private static string Rel(string gitPath) => PathPolicy.ToGitPath(gitPath);

    public void ClearCache(string repositoryPath)
    {
        var norm = PathPolicy.Normalize(repositoryPath);
        // The "|" after the normalized path keeps this repository's prefix from matching a longer
        // path that starts with it.
        foreach (var key in _cache.Keys.Where(k => k.StartsWith(norm + "|", StringComparison.Ordinal)).ToList())
            _cache.TryRemove(key, out _);
        // On-disk indexes and worktrees are matched by the repository key plus "-". Entries that
        // cannot be deleted are left in place.
        SafeDeleteMatching(AppPaths.DiffIndexRoot, RepoKey(repositoryPath) + "-", false);
        SafeDeleteMatching(AppPaths.WorktreeRoot, RepoKey(repositoryPath) + "-", true);
    }

    private static void SafeDeleteMatching(string root, string prefix, bool directories)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            foreach (var entry in (directories ? Directory.EnumerateDirectories(root) : Directory.EnumerateFiles(root)).Where(e => Path.GetFileName(e).StartsWith(prefix, StringComparison.Ordinal)))
                try { if (directories) Directory.Delete(entry, true); else File.Delete(entry); } catch { /* in use */ }
        }
        catch { /* best effort */ }
    }

    private static readonly StringComparer RelCmp = StringComparer.OrdinalIgnoreCase;
    private static string CacheKey(string repo, string from, string to, bool merge) => $"{PathPolicy.Normalize(repo)}|{from}|{to}|{merge}";
    private static string StorePathFor(string repo, string hash) => Path.Combine(AppPaths.DiffIndexRoot, $"{RepoKey(repo)}-{Short(hash)}.db");
    /// <summary>
    /// The first 12 hex digits of a SHA-1 of the normalized path give a short, fixed-length key for
    /// file names.
    /// </summary>
    internal static string RepoKey(string repo) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(PathPolicy.Normalize(repo)))).Substring(0, 12).ToLowerInvariant();
    /// <summary>
    /// Hashes of ten characters or fewer are kept whole, and every result is lower-cased.
    /// </summary>
    internal static string Short(string hash) => hash.Length > 10 ? hash[..10].ToLowerInvariant() : hash.ToLowerInvariant();

    /// <summary>A commit's edge, normalized to git-relative node ids where the pair is file↔file.</summary>
    private readonly record struct NormEdge(string Src, string Tgt, RelationKind Kind, string? Label);
}
