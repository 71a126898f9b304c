using NorlaRix.Core.Abstractions;
using NorlaRix.Core.DeadCode;
using NorlaRix.Core.Files;
using NorlaRix.Core.Git;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Advice;

/// <summary>
/// Everything a <see cref="AdviceAnalyzer"/> may draw on when it judges a repository. It is
/// assembled once per report by <see cref="AdvicePlanner.TryAssemble"/> and handed unchanged to
/// every analyzer, so each one sees the same snapshot of the store and the git history.
///
/// The store fields are read while the planner holds the shared store lock, which is why
/// <see cref="Wiring"/> and <see cref="DeadCode"/> are carried in as already-built models:
/// <see cref="FileWiring.For"/> and <see cref="DeadCodeReport.For"/> walk the whole store and
/// MUST be computed under that lock, never from inside an analyzer.
///
/// Git fields default so a repository that is not a checkout yields a context every file-history
/// analyzer simply finds thin.
/// </summary>
public sealed record AdviceContext
{
    /// <summary>The git repository whose commit count gates the file-history levers.</summary>
    public required string RepositoryPath { get; init; }

    /// <summary>The path asked about. May be the repository root or any path inside it.</summary>
    public required string SourcePath { get; init; }

    /// <summary>The shared store. Carried so an analyzer that needs it can reach for it; the
    /// planner has already taken the store lock before any analyzer runs.</summary>
    public required ISymbolStore Store { get; init; }

    /// <summary>
    /// True when <see cref="RepositoryPath"/> is a live git working tree. The file-history levers
    /// each additionally wait for a commit count of their own, so on a real checkout they arm by
    /// <em>measured</em> depth rather than by this flag.
    /// </summary>
    public bool IsGitRepository { get; init; }

    /// <summary>How directories stack, from the structural edges.</summary>
    public StackReport Stack { get; init; } = StackReport.Empty;

    /// <summary>
    /// How the repository's files relate by project and namespace. Built once, under the store
    /// lock, for the whole-store Wiring section; carried here so every analyzer reads one
    /// snapshot rather than rebuilding its own.
    /// </summary>
    public RelationshipGraph FileGraph { get; init; } = RelationshipGraph.Empty;

    /// <summary>
    /// The vocabulary — what each relationship <em>means</em> in this codebase. Carried down so
    /// the file rows can canonicalise a proposed edge before stating what it would buy, but
    /// never required: absent or empty, the raw relationship is stated as found.
    /// </summary>
    public RoleMap Roles { get; init; } = RoleMap.Empty;

    /// <summary>
    /// The whole-store wiring, or null when it was not built. <see cref="AdvicePlanner.TryAssemble"/>
    /// computes it under the store lock.
    /// </summary>
    public FileWiring? Wiring { get; init; }

    /// <summary>
    /// Each of the repository's bounded recent commits paired with the files it changed, newest
    /// first.
    /// </summary>
    public IReadOnlyList<(GitCommit Commit, IReadOnlyList<string> Paths)> CommitSets { get; init; } = [];

    /// <summary>
    /// The repository-wide dead-code picture, computed under the store lock by
    /// <see cref="DeadCodeReport.For(ISymbolStore, bool)"/> (which walks every symbol) and
    /// carried here so an analyzer never has to redo that walk.
    /// </summary>
    public DeadCodeReport DeadCode { get; init; } = DeadCodeReport.Empty;

    /// <summary>
    /// The advice the codebase has already been told to stop saying — dismissals stored with
    /// the index, read under the store lock and carried here so an analyzer can silence what
    /// has been dismissed without a second store call. Empty is the common case.
    /// </summary>
    public AdviceDismissals Dismissals { get; init; } = AdviceDismissals.Empty;
}
