using NorlaRix.Core.Advice;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.DataModel;
using NorlaRix.Core.DeadCode;
using NorlaRix.Core.Files;
using NorlaRix.Core.Git;
using NorlaRix.Core.Indexing;
using NorlaRix.Core.Models;
using NorlaRix.Core.Navigation;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Core.Watching;
using NorlaRix.Core.Workspace;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// The single open workspace and every query against it; queries read the currently open
/// repository's store.
/// </summary>
public interface IWorkspaceService
{
    /// <summary>
    /// Null until a workspace is opened.
    /// </summary>
    WorkspaceTarget? Current { get; }
    string? CurrentRepositoryPath { get; }

    /// <summary>
    /// The source root the backend is parsing, every index refresh.
    ///
    /// Distinct from <see cref="CurrentRepositoryPath"/> once a project's hunting area names
    /// two or more source roots: the repository stays shared (git, store, team home all key
    /// off it) but the parse must only touch the declared roots, or files outside the
    /// scope would be indexed regardless. Nullable until a workspace is opened.
    /// </summary>
    string? CurrentSourcePath { get; }
    /// <summary>
    /// Path of the symbol store for the open workspace, null before one is opened.
    /// </summary>
    string? CurrentStorePath { get; }
    /// <summary>
    /// Every query below assumes this is true.
    /// </summary>
    bool HasRepository { get; }
    /// <summary>
    /// Raised when the open workspace changes, so views re-read instead of holding old results.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// For a repository already indexing in this installation, returns it immediately;
    /// otherwise opens it and runs a full index. Expect this to be slow.
    /// </summary>
    Task<IndexSummary> OpenAndIndexAsync(string repositoryPath, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Open the workspace at <paramref name="repositoryPath"/>, or confirm that it
    /// already holds one.
    ///
    /// Idempotent on purpose: a project's only two actions — create it from a
    /// chosen folder, and switch back to it later — resolve to the same call, and
    /// neither should have to know whether that folder has ever been opened before.
    /// When it already holds a workspace the open is skipped outright rather than
    /// re-run, so a repository that is already indexing finishes that pass instead
    /// of indexing twice over it.
    /// </summary>
    Task<OpenOutcome> OpenAsync(string repositoryPath, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mount a hunting area — a repository walked down to the source roots it declares.
    /// This is how a project actually opens; the two-argument overload mounts it whole.
    /// </summary>
    Task<OpenOutcome> OpenAsync(WorkspaceTarget target, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same as the path overload but scoped to the target's declared source roots.
    /// </summary>
    Task<IndexSummary> OpenAndIndexAsync(WorkspaceTarget target, IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refresh the index of the workspace that is open.
    /// </summary>
    Task<IndexSummary> ReindexAsync(IProgress<IndexProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The file-level delta of the most recent index pass, when watching fed one.
    ///
    /// Meaningful readings distinguish "no delta — this was a full index" from "a delta
    /// stamp was expected but did not land on this workspace"; the generation match in
    /// the workspace read is what keeps a stale or other-workspace stamp from bleeding
    /// through as a fresh one. The antiquated single-project layout store the stamp was
    /// read from is gone, so the stamp now lives on the workspace itself.
    /// </summary>
    IndexDelta? LastDelta { get; }

    /// <summary>
    /// These queries are bounded by limit so large repositories return quickly.
    /// </summary>
    IReadOnlyList<CodeSymbol> FindDefinitions(string name, int limit = 50);
    IReadOnlyList<CodeSymbol> SearchSymbols(string fragment, int limit = 100);
    IReadOnlyList<CodeSymbol> SearchByKind(string fragment, IReadOnlyCollection<SymbolKind> kinds, int limit = 200);
    /// <summary>
    /// Matches files by path fragment, returning at most limit entries.
    /// </summary>
    IReadOnlyList<IndexedFile> SearchFiles(string fragment, int limit = 20);
    IReadOnlyList<SymbolReference> FindReferences(string name, int limit = 200);
    IndexStats GetStats();
    DeadCodeReport FindDeadCode();
    AdviceReport GetAdvice();
    /// <summary>
    /// DismissAdvice and RestoreAdvice are paired; a restore undoes one matching dismissal.
    /// </summary>
    void DismissAdvice(AdviceDismissal dismissal);
    void RestoreAdvice(AdviceDismissal dismissal);
    ConceptualDataModel BuildDataModel();
    SymbolUsage GetUsage(CodeSymbol symbol);
    RelationshipGraph GetRelationships(CodeSymbol symbol);
    RelationshipGraph GetProjectGraph(ProjectGraphScope scope);
    StackReport GetStack();
    ContainerOutcome GetContainers();
    /// <summary>
    /// Merge, separate and reset each return the regrouped containers, so the caller need not
    /// re-fetch.
    /// </summary>
    ContainerOutcome MergeContainers(string into, IReadOnlyList<string> members);
    ContainerOutcome SeparateContainer(string root);
    /// <summary>
    /// Drops every user grouping, leaving containers as they are derived.
    /// </summary>
    ContainerOutcome ResetContainerGroups();
    ProjectFileTree GetFileTree();
    RoleMap GetRoles();
    AppIdentity GetAppIdentity();
    /// <summary>
    /// Invalidate forces the next GetAppIdentity to recompute rather than reuse its cached answer.
    /// </summary>
    void InvalidateAppIdentity();
    FeatureMap GetFeatures();
    /// <summary>
    /// Same rule for features: the next GetFeatures recomputes.
    /// </summary>
    void InvalidateFeatures();
    RelationshipGraph GetFileRelationships(string filePath);
    FileDetails GetFileDetails(string filePath);
    CouplingReport GetChangeCoupling(string filePath);
    DefinitionResult ResolveDefinition(DefinitionQuery query);
    CallGraphStats GetCallGraphStats();
    /// <summary>
    /// Limit caps how many pivots are returned.
    /// </summary>
    PivotReport GetPivots(int limit = 30);
    ProjectOverview GetProjectOverview();
}
