using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Files;
using NorlaRix.Core.Git;
using NorlaRix.Core.DeadCode;
using NorlaRix.Core.Navigation;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Core.Indexing;
using NorlaRix.Core.Advice;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Common;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Core.Workspace;

/// <summary>
/// This holds one mounted ledger plus lazily built analyses over it. Each cache is filled on first
/// read and dropped together by ResetAnalysisCaches whenever the store is swapped, reindexed,
/// corrected or disposed.
/// </summary>
public sealed class WorkspaceService : IWorkspaceService, IDisposable
{
    private readonly ICodeIndexService _indexService;
    private readonly ISymbolStoreFactory _storeFactory;
    private readonly ICallGraphService _callGraph;
    private readonly IDeadCodeService _deadCode;
    private readonly IDataModelService _dataModel;
    private readonly IRelationshipService _relationships;
    private readonly IFileGraphService _fileGraph;
    private readonly IGitService _git;
    private readonly IStackDetector _stackDetector;
    private readonly Stacks.Containers.ContainerOverrideService _containerOverrides;
    private readonly ISymbolNavigator _navigator;
    private ISymbolStore? _store;
    private CallGraph.CallGraph? _graphCache;
    private RoleMap? _rolesCache;
    private AppIdentity? _appIdentityCache;
    private FeatureMap? _featureMapCache;
    private readonly ISemanticStore _semanticStore;
    private readonly IAdviceService _advice;
    private readonly Advice.IAdviceDismissalStore _adviceDismissals;
    private RelationshipGraph? _fileGraphCache;
    private FileWiring? _wiringCache;
    private ContainerOutcome? _containersCache;
    private ContainerSet? _detectedContainersCache;
    private IndexDeltaBuilder.Snapshot? _pendingDelta;
    private Task? _indexWrite;
    /// <summary>
    /// This is the maximum number of commits read for change coupling. Reaching it marks the
    /// coupling window as full.
    /// </summary>
    private const int CouplingWindow = 500;
    private IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Files)>? _commitSetsCache;
    private readonly object _gate = new();

    public WorkspaceService(
        ICodeIndexService indexService,
        ISymbolStoreFactory storeFactory,
        ICallGraphService callGraph,
        IDeadCodeService deadCode,
        IDataModelService dataModel,
        IRelationshipService relationships,
        IFileGraphService fileGraph,
        IGitService git,
        IStackDetector stackDetector,
        Stacks.Containers.ContainerOverrideService containerOverrides,
        ISymbolNavigator navigator,
        ISemanticStore semanticStore,
        IAdviceService advice,
        Advice.IAdviceDismissalStore adviceDismissals)
    {
        _indexService = indexService;
        _storeFactory = storeFactory;
        _callGraph = callGraph;
        _deadCode = deadCode;
        _dataModel = dataModel;
        _relationships = relationships;
        _fileGraph = fileGraph;
        _git = git;
        _stackDetector = stackDetector;
        _containerOverrides = containerOverrides;
        _navigator = navigator;
        _semanticStore = semanticStore;
        _advice = advice;
        _adviceDismissals = adviceDismissals;
    }

    /// <summary>
    /// The mount this service reindexes, <b>a</b> mount deliberately: switching between a
    /// repository's mounts (its working tree and each branch) replaces it whole rather
    /// than forking the service — the same projection, one identity to save into and
    /// switch away from, instead of two services or a freshly wired window. Null until
    /// <see cref="OpenAndIndexAsync(WorkspaceTarget,IProgress{IndexProgress},CancellationToken)"/>.
    /// </summary>
    public WorkspaceTarget? Current { get; private set; }

    /// <summary>The repository being projected — null until a mount is adopted.</summary>
    public string? CurrentRepositoryPath => Current?.RepositoryPath;

    /// <summary>
    /// What is read from disk: the checkout as-is, or the pinned branch's own tree,
    /// materialized. One sentence of this type <i>is</i> why a branch can be browsed
    /// without being checked out.
    /// </summary>
    public string? CurrentSourcePath => Current?.SourcePath;

    /// <summary>Where the current repository's ledger lives — the store itself is opaque.</summary>
    public string? CurrentStorePath { get; private set; }
    /// <summary>
    /// This is true once a ledger has been adopted and until Dispose, independent of whether
    /// indexing ever ran.
    /// </summary>
    public bool HasRepository => _store is not null;

    public event EventHandler? Changed;

    public Task<IndexSummary> OpenAndIndexAsync(
        string repositoryPath, IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => OpenAndIndexAsync(WorkspaceTarget.WorkingTree(repositoryPath), progress, cancellationToken);

    public async Task<IndexSummary> OpenAndIndexAsync(
        WorkspaceTarget target, IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Adopt(target);

        // Tell listeners of the adopted repository *before* the long index runs, so a
        // visualization started meanwhile draws the progress against the right graph
        // (adopt clears the projection) and is then refreshed by the index's own
        // Changed when it lands — instead of projecting over an empty store and
        // staying empty until the user re-triggers something.
        RaiseChanged();
        // The stack is primed only after the index lands. A cancelled or failed reindex throws
        // before this line, so no priming happens.
        var summary = await ReindexAsync(progress, cancellationToken).ConfigureAwait(false);
        PrimeStack(target.SourcePath);
        return summary;
    }

    /// <summary>
    /// "No surprises": adopting a repository must <b>load</b> the ledger the last
    /// session saved — not wipe it and leave the UI empty until the user re-triggers
    /// something. Indexing runs only when the adopted ledger holds no files.
    /// </summary>
    public Task<OpenOutcome> OpenAsync(
        string repositoryPath, IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => OpenAsync(WorkspaceTarget.WorkingTree(repositoryPath), progress, cancellationToken);

    public async Task<OpenOutcome> OpenAsync(
        WorkspaceTarget target, IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stats = Adopt(target);
        RaiseChanged();
        // A ledger that already holds files is taken as it was saved, and the outcome is marked as
        // loaded (true); only an empty ledger triggers indexing, and that outcome is marked false.
        if (stats.Files > 0)
        {
            PrimeStack(target.SourcePath);
            return new OpenOutcome(new IndexSummary(stats.Files, stats.Symbols, stats.References), true);
        }

        var summary = await ReindexAsync(progress, cancellationToken).ConfigureAwait(false);
        PrimeStack(target.SourcePath);
        return new OpenOutcome(summary, false);
    }

    /// <summary>
    /// Swaps the working store for the mount's ledger — choosing its file once, and
    /// from the <i>same</i> path walk every later open and save of that lens uses. A
    /// branch lens files under the tip it pinned; a working-tree mount resolves the
    /// checkout's own through the store factory. Browsing one lens never writes
    /// another's ledger back.
    /// </summary>
    private IndexStats Adopt(WorkspaceTarget target)
    {
        // Reachable at all means the path existed when the switcher walked the
        // repository — not that it still does, or still is a directory.
        if (!System.IO.Directory.Exists(target.SourcePath))
            throw new DirectoryNotFoundException(target.SourcePath);

        lock (_gate)
        {
            // The previous ledger is disposed before the next one opens, inside the lock, so two
            // stores are never held at once and Dispose cannot interleave with a swap.
            _store?.Dispose();
            CurrentStorePath = StorePathFor(target);
            _store = _storeFactory.Open(CurrentStorePath);
            Current = target;
            // Every cached analysis belonged to the previous mount's store, so all of them are
            // dropped before the stats are read.
            ResetAnalysisCaches();
            return _store.GetStats();
        }
    }

    private string StorePathFor(WorkspaceTarget target)
    {
        // Only a mounted target with a non-empty pinned tip gets a per-tip branch ledger. Anything
        // else, including a mount with an empty tip, falls through to the working-tree path.
        if (target.IsMounted &&
            target.PinnedTip is { Length: > 0 } tip)
            return AppPaths.BranchIndexFileFor(target.RepositoryPath, tip);

        return _storeFactory.ResolveStorePath(target.RepositoryPath);
    }

    // ----- Indexing -----

    /// <summary>
    /// コードベースを再スキャンし、結果をSymbolStoreに反映する。
    /// </summary>
    public async Task<IndexSummary> ReindexAsync(
        IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Store and mount are read once into locals. An Adopt during the awaits below swaps the
        // fields, but this run keeps indexing the store it started with.
        var store = _store;
        var target = Current;
        // Nothing has been adopted yet, so this returns a zeroed summary rather than throwing.
        if (store is null || target is null) return default;
        // The ledger is projected as *this* mount— a branch lens rebuilds under its
        // pinned tip, the working tree as it stands. Which one was chosen at adoption
        // and carried every read since.
        var source = target.SourcePath;

        // 書き込み区間はロック内で宣言する(読取が区別できるように)が、読むのは同じ
        // ロックを取る IsIndexWriteInFlight だけ — 実際の仕事はロック外で動かす。
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The write window is published under the same lock IsIndexWriteInFlight reads, and the
        // completion source runs its continuations asynchronously, so anything awaiting gate.Task
        // never resumes inline inside this method's finally block.
        lock (_gate) _indexWrite = gate.Task;

        // 再索引前の状態のスナップショット — 差分の起点。
        var before = await Task.Run(() => IndexDeltaBuilder.Capture(store), CancellationToken.None)
                               .ConfigureAwait(false);
        // -1 means the file graph was never built before this reindex; LastDelta then reports zero
        // edges on both sides instead of paying for a graph nobody had asked for.
        var edgesBefore = _fileGraphCache?.Edges.Count ?? -1;
        try
        {
            var summary = await Task.Run(
                () => _indexService.IndexRepository(source, store, progress, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // Deferred to the read of LastDelta rather than computed here:
            // an event may reach a subscriber before PreviousIds is rolled forward, which
            // would diff the fresh, unchanged "before" against "after" and see nothing.
            _pendingDelta = before;
            _edgesBeforeReindex = edgesBefore;
            return summary;
        }
        finally
        {
            // Published before this method returns, so every consumer woken by the
            // result — render included — reads an absence rather than the previous
            // projection.
            ResetAnalysisCaches();
            // The in-flight flag is cleared before the gate completes, so a reader woken by the
            // gate already sees no write in progress, and only then is Changed raised.
            lock (_gate) _indexWrite = null;
            gate.TrySetResult();
            RaiseChanged();
        }
    }

    private int _edgesBeforeReindex = -1;
    private IndexDelta _lastDelta = IndexDelta.Empty;

    public IndexDelta LastDelta
    {
        get
        {
            // Built on the main context at render time, from this rendering's own before/after
            // and edge counts — an event may have raced a reindex behind it.
            var snap = _pendingDelta;
            var current = _store;
            if (snap is not null && current is not null)
            {
                // The delta is built at most once per reindex. Later reads return the stored
                // _lastDelta until the next successful reindex stages a new snapshot.
                _pendingDelta = null;
                // The "after" edge count is computed only when a "before" count exists. FileGraph
                // rebuilds the cache that the reindex dropped, so the render that reads the delta
                // also warms the Files graph.
                var edgesAfter = _edgesBeforeReindex < 0 ? -1 : FileGraph(current).Edges.Count;
                _lastDelta = IndexDeltaBuilder.Build(
                    snap, current, _edgesBeforeReindex < 0 ? 0 : _edgesBeforeReindex,
                    edgesAfter < 0 ? 0 : edgesAfter);
            }
            return _lastDelta;
        }
    }

    /// <summary>A re-index's write is in flight on another context.</summary>
    public bool IsIndexWriteInFlight
    {
        get { lock (_gate) return _indexWrite is { IsCompleted: false }; }
    }

    public IReadOnlyList<CodeSymbol> FindDefinitions(string name, int limit = 50)
        => _store?.FindDefinitions(name, limit) ?? Array.Empty<CodeSymbol>();
    public IReadOnlyList<CodeSymbol> SearchSymbols(string fragment, int limit = 100)
        => _store?.SearchSymbols(fragment, limit) ?? Array.Empty<CodeSymbol>();
    public IReadOnlyList<CodeSymbol> SearchByKind(
        string fragment, IReadOnlyCollection<SymbolKind> kinds, int limit = 200)
        => _store?.SearchByKind(fragment, kinds, limit) ?? Array.Empty<CodeSymbol>();

    /// <summary>
    /// Files whose name carries <paramref name="fragment"/> — for navigation, where the
    /// whole product of a file is its symbols. A name that starts with the fragment ranks
    /// first, then shorter names, then the path.
    /// </summary>
    public IReadOnlyList<IndexedFile> SearchFiles(string fragment, int limit = 20)
    {
        // A null, empty or whitespace-only fragment yields no files rather than matching every
        // name.
        var q = fragment?.Trim();
        if (_store is null || string.IsNullOrEmpty(q)) return Array.Empty<IndexedFile>();

        // For the fragment "Serv", "ServiceA.cs" ranks before "MyService.cs" because the prefix
        // match sorts true first. Among prefix matches, "Serv.cs" (7 characters) ranks before
        // "ServiceA.cs" (11), and the full path breaks any remaining ties.
        return _store.GetFiles()
                     .Where(f => Path.GetFileName(f.FilePath)
                                     .Contains(q, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(f => Path.GetFileName(f.FilePath)
                                                 .StartsWith(q, StringComparison.OrdinalIgnoreCase))
                     .ThenBy(f => Path.GetFileName(f.FilePath).Length)
                     .ThenBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase)
                     .Take(limit)
                     .ToList();
    }

    public IReadOnlyList<SymbolReference> FindReferences(string name, int limit = 200)
        => _store?.FindReferences(name, limit) ?? Array.Empty<SymbolReference>();
    public IndexStats GetStats() => _store?.GetStats() ?? default;

    // ----- Reachability analysis -----

    public DeadCodeReport FindDeadCode()
    {
        var store = _store;
        if (store is null) return DeadCodeReport.Empty;

        // The same framework seeds the call graph already used are the deciding argument:
        // a method the framework dispatches to is *awake* — the report's verdict and the
        // graph's entry-point naming may differ in detail, never in that.
        var overlay = StackSymbolOverlay.From(GetStack());
        // Only the framework entry-point predicate is overridden; every other option keeps its
        // default.
        var options = DeadCodeOptions.Default with
        {
            IsFrameworkEntryPoint = overlay.IsFrameworkEntryPoint,
        };

        var context = new DeadCodeContext
        {
            Calls = _graphCache ??= _callGraph.Build(store),
            Roles = Roles(store),
        };
        return _deadCode.FindDormant(store, options, context);
    }

    /// <summary>
    /// The shape of the code, read syntactically from the source tree — the index carries
    /// no type bodies to be faithful to.
    /// </summary>
    public ConceptualDataModel BuildDataModel()
    {
        var source = CurrentSourcePath;
        if (source is null) return ConceptualDataModel.Empty;

        var shapes = _indexService.CollectTypeShapes(source);
        return _dataModel.Build(shapes, GetStack(), null);
    }

    /// <summary>
    /// This returns null when no ledger is adopted. Otherwise it builds the shared call graph if it
    /// is missing.
    /// </summary>
    public SymbolUsage? GetUsage(CodeSymbol symbol)
    {
        var store = _store;
        if (store is null) return null;
        var graph = _graphCache ??= _callGraph.Build(store);
        return _callGraph.GetUsage(graph, symbol);
    }

    public Relationships.RelationshipGraph? GetRelationships(CodeSymbol symbol)
    {
        var store = _store;
        return store is null ? null : _relationships.GetNeighborhood(store, symbol, Roles(store));
    }
    public Relationships.RelationshipGraph? GetProjectGraph(ProjectGraphScope scope)
        => _store is { } store ? _relationships.GetProjectGraph(store, scope, GetStack()) : null;

    /// <summary>
    /// The <see cref="ProjectGraphScope.Files"/> graph, built once per store state — the
    /// overview's tile and the full Files view otherwise rebuild it on every render. The
    /// invalidation points are the same ones that drop the other analysis caches; <see cref="Adopt"/>
    /// drops it for the same reason ("no surprises").
    /// </summary>
    private RelationshipGraph FileGraph(ISymbolStore store)
        => _fileGraphCache ??= _relationships.GetProjectGraph(
               store, ProjectGraphScope.Files, GetStack());

    private RoleMap Roles(ISymbolStore store)
        => _rolesCache ??= _relationships.GetRoles(store, GetStack());

    private FileWiring Wiring(ISymbolStore store)
        => _wiringCache ??= FileDependencyBuilder.BuildWiring(
               store, _graphCache ??= _callGraph.Build(store), GetStack());

    public RoleMap? GetRoles()
        => _store is { } store ? Roles(store) : null;

    /// <summary>
    /// Stack detection runs even off a GUI event handler — it walks the working tree and
    /// reads VCS metadata, and two independent owners of this service both reach it. A
    /// framework or VCS that cannot be enumerated must drop the analysis, never crash the
    /// process that happened to trigger it.
    /// </summary>
    private void PrimeStack(string repositoryPath)
    {
        // This call is fire-and-forget. The OnlyOnFaulted continuation observes the exception, so
        // a failing detection never surfaces as an unobserved task exception.
        _stackDetector.AnalyzeDeepAsync(repositoryPath).ContinueWith(
            t => t.Exception,
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public StackReport? GetStack()
    {
        var path = CurrentSourcePath;
        if (path is null) return null;
        try
        {
            // Deep, because every later analysis reads Container roots and the graph entry
            // points.
            return _stackDetector.AnalyzeDeepAsync(path).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The repository's functional containers — the stack detector's projects overlaid with the
    /// developer's merge/separate choices. Resolved against the *live* path/type table so a
    /// correction still lands when that project has no recognized root; detection itself is the
    /// store-free working-tree pass, which a merge target may name without being detected.
    /// Null until a repository is mounted.
    /// </summary>
    public ContainerOutcome? GetContainers()
    {
        var target = Current;
        if (target is null) return null;
        // A failed resolve returns null without caching anything, so the next call tries again.
        if (_containersCache is { } cached) return cached;
        try
        {
            return _containersCache = _containerOverrides.Resolve(
                target.RepositoryPath, Detected(target.SourcePath), _store);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Detection at the source the <i>store</i> observes — cached, because it walks the whole
    /// source tree and three correction paths call it. A correction invalidates it: the options
    /// it resolves against changed, even on an unchanged tree.
    /// </summary>
    private ContainerSet Detected(string sourcePath)
        => _detectedContainersCache ??=
           _stackDetector.AnalyzeContainersAsync(sourcePath).GetAwaiter().GetResult();

    /// <summary>Correct the grouping by hand: <paramref name="members"/> work as <paramref name="into"/>. Null when unmounted.</summary>
    public ContainerOutcome? MergeContainers(string into, IReadOnlyList<string> members)
        => Correct(t => _containerOverrides.Merge(
            t.RepositoryPath, Detected(t.SourcePath), into, members, _store));

    /// <summary>Carve <paramref name="root"/>'s project out into its own group. Null when unmounted.</summary>
    public ContainerOutcome? SeparateContainer(string root)
        => Correct(t => _containerOverrides.Separate(
            t.RepositoryPath, Detected(t.SourcePath), root, _store));

    /// <summary>Drop every correction; back to automatic detection. Null when unmounted.</summary>
    public ContainerOutcome? ResetContainerGroups()
        => Correct(t => _containerOverrides.Reset(t.RepositoryPath, Detected(t.SourcePath), _store));

    /// <summary>
    /// Applies a correction, then drops the analysis caches it invalidates — the caller must
    /// never forget one, so the pairing lives in a single place, not in each of the three ops.
    /// </summary>
    private ContainerOutcome? Correct(Func<WorkspaceTarget, ContainerOutcome> apply)
    {
        var target = Current;
        if (target is null) return null;
        try
        {
            var outcome = apply(target);
            // The reset also drops _detectedContainersCache, so the next Detected call walks the
            // tree again against the corrected options.
            ResetAnalysisCaches();     // options changed → detection below is stale
            // Assigned last: the reset must not drop what it publishes.
            _containersCache = outcome;
            return outcome;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The file tree — always the full repository tree.</summary>
    public ProjectFileTree? GetFileTree()
    {
        var store = _store;
        if (store is null) return null;
        return _fileGraph.GetTree(store);
    }

    /// <summary>
    /// The selected file's real relationship strip: the structure view of its file-level
    /// dependency neighborhood (the same relationship service as the Symbols surface, so
    /// what a box reports is what an edge means). Falls back to the
    /// identity-words neighborhood when the file declared no symbols — the strip then draws
    /// as a word frame rather than disappearing.
    /// </summary>
    public RelationshipGraph? GetFileRelationships(string filePath)
    {
        var store = _store;
        if (store is null) return null;

        // A file that declares symbols uses the architecture view. Only an empty result falls back
        // to the neighbourhood view below.
        var arch = _relationships.GetFileArchitecture(store, filePath, GetStack());
        if (!arch.IsEmpty) return arch;

        // A file that declares nothing has no frame with an edge to draw. Its words
        // (the identity fallback) are the same element drawn shapeless.
        return _fileGraph.GetFileNeighborhood(store, filePath, Roles(store), GetStack(), Wiring(store));
    }

    public DefinitionResult ResolveDefinition(DefinitionQuery query)
    {
        var store = _store;
        return store is null ? DefinitionResult.Empty : _navigator.Resolve(store, query);
    }

    public FileDetails? GetFileDetails(string filePath)
    {
        // The line count is read from disk on each open.
        var store = _store;
        if (store is null) return null;

        var files = store.GetFiles();
        // When the path cannot be resolved against the indexed files, the argument is used as
        // given, so the symbol counts may then be zero.
        var abs = Files.FileGraphService.ResolvePath(files.Select(f => f.FilePath).ToList(), filePath) ?? filePath;
        var record = files.FirstOrDefault(f => string.Equals(f.FilePath, abs, StringComparison.Ordinal));
        var syms = store.SymbolsInFile(abs);

        var rel = _fileGraph.GetFileRelationships(store, abs, GetStack(), null, Wiring(store));
        var lines = 0;
        // A missing or unreadable file reports 0 lines instead of failing the whole details view.
        try { lines = File.Exists(abs) ? File.ReadAllLines(abs).Length : 0; } catch { }
        // This fetches the last 5 commits touching the file, on the pinned branch when one is
        // pinned. The path is mapped from the source tree into the repository first.
        var git = Current is { } mount
            ? _git.GetFileHistory(mount.RepositoryPath, mount.ToRepositoryPath(abs),
                                  5, mount.PinnedBranch)
            : null;

        return new FileDetails
        {
            RelativePath = rel.File,
            AbsolutePath = abs,
            Name = System.IO.Path.GetFileName(abs),
            Language = record?.Language ?? string.Empty,
            Lines = lines,
            Symbols = syms.Count,
            Classes = syms.Count(s => SymbolKindRules.IsTypeOrModule(s.Kind)),
            Functions = syms.Count(s => SymbolKindRules.IsCallable(s.Kind)),
            Properties = syms.Count(s => s.Kind == SymbolKind.Property),
            Fields = syms.Count(s => s.Kind == SymbolKind.Field),
            Dependencies = rel.Dependencies,
            Dependents = rel.Dependents,
            Sites = rel.Sites,
            SitesTruncated = rel.SitesTruncated,
            Git = git,
        };
    }

    public CallGraphStats? GetCallGraphStats()
    {
        var store = _store;
        if (store is null) return null;
        var graph = _graphCache ??= _callGraph.Build(store);
        return _callGraph.ComputeStats(graph);
    }

    public PivotReport? GetPivots(int limit = 30)
    {
        var store = _store;
        if (store is null) return null;
        var graph = _graphCache ??= _callGraph.Build(store);
        return _callGraph.FindPivots(graph, limit, Roles(store), FileGraph(store));
    }

    public ProjectOverview? GetProjectOverview()
    {
        var store = _store;
        if (store is null) return null;
        var stats = store.GetStats();
        var files = store.GetFiles();

        var total = files.Count;
        // Files with no language are grouped as "Other". Share is that group's fraction of all
        // files, so 3 of 12 files gives 0.25; an empty store gives 0 instead of dividing by zero.
        var languages = files.GroupBy(f => string.IsNullOrEmpty(f.Language) ? "Other" : f.Language)
               .Select(g => new LanguageStat
               {
                   Language = g.Key,
                   Files = g.Count(),
                   Symbols = g.Sum(x => x.SymbolCount),
                   Share = total == 0 ? 0.0 : g.Count() / (double)total,
               })
               .OrderByDescending(l => l.Files).ToList();

        var overview = new ProjectOverview
        {
            Files = stats.Files,
            Symbols = stats.Symbols,
            References = stats.References,
            Languages = languages,
        };

        var mount = Current;
        // This asks for a repository summary of 6 items from the mounted repository, scoped to the
        // pinned branch when there is one.
        overview.Git = mount is null || !_git.IsRepository(mount.RepositoryPath)
            ? null
            : _git.GetRepoSummary(mount.RepositoryPath, 6, mount.PinnedBranch);
        // This reuses and, if needed, fills the shared call-graph cache.
        overview.CallStats = GetCallGraphStats();
        return overview;
    }

    /// <summary>
    /// The event is raised synchronously on whichever thread called, including the thread-pool
    /// continuation after a reindex.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The resolved identity — keyed by <b>repository</b>, not by the mounted store.
    /// </summary>
    public AppIdentity? GetAppIdentity()
    {
        var repo = CurrentRepositoryPath;
        // A null or empty repository path means no identity rather than a lookup keyed by an empty
        // path.
        if (repo is not { Length: > 0 }) return null;
        // A null identity from the semantic store is not cached, so it is loaded again on every
        // call.
        return _appIdentityCache ??= _semanticStore.Load(repo).App;
    }

    /// <summary>Drops the cached identity so the next read loads it again.</summary>
    public void InvalidateAppIdentity() => _appIdentityCache = null;

    /// <summary>
    /// What the app does, in its own words — the declared features, expanded over the file graph.
    /// Null when there is no repository; when the app says nothing of what it does the
    /// result is the empty map.
    /// </summary>
    public FeatureMap? GetFeatures()
    {
        var store = _store;
        var repo = CurrentRepositoryPath;
        if (store is null || repo is not { Length: > 0 }) return null;

        return _featureMapCache ??= BuildFeatures(store, repo);
    }

    private FeatureMap BuildFeatures(ISymbolStore store, string repo)
    {
        var features = _semanticStore.Load(repo).Features;
        // Missing features, or a feature document that declares none, yield the empty map, and
        // that empty map is cached like any other result.
        if (features is not { HasFeatures: true }) return FeatureMap.Empty;

        var stack = GetStack();
        var roles = Roles(store);
        var vocabulary = DomainVocabularyReader.From(stack, roles);
        var seeds = FeatureSeedTable.From(stack, vocabulary, roles);
        return FeatureExpander.Expand(features.Definitions, seeds, FileGraph(store), features.IsUserEdited);
    }

    /// <summary>Drops the cached feature map so the next read builds it again.</summary>
    public void InvalidateFeatures() => _featureMapCache = null;

    /// <summary>Drops every cached analysis — the single cleanup for adopt, re-index, and dispose.</summary>
    private void ResetAnalysisCaches()
    {
        _graphCache = null;
        _rolesCache = null;
        _fileGraphCache = null;
        _wiringCache = null;
        _commitSetsCache = null;
        _featureMapCache = null;
        _containersCache = null;
        _detectedContainersCache = null;
        // The identity is dropped too, even though it is keyed by repository, so re-adopting or
        // reindexing always rereads it.
        _appIdentityCache = null;
    }

    public CouplingReport? GetChangeCoupling(string filePath)
    {
        var target = Current;
        if (target is null || !_git.IsRepository(target.RepositoryPath)) return null;

        var sets = CommitSets(target);

        // The selection is file-graph vocabulary (no leading "./"), git speaks repo-relative
        // forward-slash paths — one projection and one rooted seam, every caller.
        var rel = PathPolicy.ToGitPath(Path.IsPathRooted(filePath)
            ? Path.GetRelativePath(target.SourcePath, filePath)
            : filePath);
        // A pair needs at least 2 shared commits, and commits touching more than 30 files are
        // ignored. When the window came back full (500 commits), the history may be truncated, and
        // the report is told so.
        return ChangeCoupling.For(sets, rel, minShared: 2, sweepThreshold: 30,
                                  windowFull: sets.Count >= CouplingWindow);
    }

    /// <summary>
    /// Current improvement advice, project-level only — never a single file's write.
    /// Derived from live state with no saved advice document: it follows the code as it
    /// changes.
    /// </summary>
    public AdviceReport? GetAdvice()
    {
        var store = _store;
        var target = Current;
        if (store is null || target is null) return null;

        var isGit = _git.IsRepository(target.RepositoryPath);
        var source = target.SourcePath;

        return _advice.Analyze(new AdviceContext
        {
            RepositoryPath = target.RepositoryPath,
            SourcePath = source,
            Store = store,
            IsGitRepository = isGit,
            Stack = GetStack(),
            FileGraph = FileGraph(store),
            Roles = Roles(store),
            Wiring = Wiring(store),
            CommitSets = isGit ? CommitSets(target) : null,
            DeadCode = FindDeadCode(),
            Dismissals = _adviceDismissals.Load(target.RepositoryPath),
        });
    }

    /// <summary>
    /// The couplings need every commit's file set — one subprocess call, but a real one
    /// (hundreds of milliseconds on a sizable history), re-requested on every analysis
    /// refresh. Cached until the analysis caches are dropped.
    /// </summary>
    private IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Files)> CommitSets(WorkspaceTarget target)
    {
        // The lock makes concurrent analyses share a single git call per cache lifetime instead of
        // each spawning one.
        lock (_gate)
            return _commitSetsCache ??= _git.GetCommitFileSets(
                target.RepositoryPath, CouplingWindow, target.PinnedBranch);
    }

    /// <summary>
    /// Records an advice dismissal against the current repository's ledger. Does nothing
    /// when no repository is open.
    /// </summary>
    public void DismissAdvice(AdviceDismissal dismissal)
    {
        var target = Current;
        if (target is null) return;

        var current = _adviceDismissals.Load(target.RepositoryPath);
        // This is a load, modify and save sequence with no lock of its own, so two dismissals
        // running at the same time can each save a ledger missing the other's change.
        _adviceDismissals.Save(target.RepositoryPath, current.With(dismissal));
    }

    /// <summary>
    /// Removes <paramref name="dismissal"/> from the current repository's ledger. Does nothing
    /// when no repository is open.
    /// </summary>
    public void RestoreAdvice(AdviceDismissal dismissal)
    {
        var target = Current;
        if (target is null) return;

        var current = _adviceDismissals.Load(target.RepositoryPath);
        // This mirrors DismissAdvice, and removing a dismissal that is not present relies on
        // Without to tolerate it.
        _adviceDismissals.Save(target.RepositoryPath, current.Without(dismissal));
    }

    /// <summary>
    /// Releases the store and drops every cached analysis. <see cref="OpenAndIndexAsync(string,IProgress{IndexProgress},CancellationToken)"/>
    /// followed by an app exit would otherwise leave the store open for the
    /// remainder of the process.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _store?.Dispose();
            // Nulling the store makes HasRepository false and every query return its empty result
            // after disposal.
            _store = null;
            ResetAnalysisCaches();
        }
    }
}
