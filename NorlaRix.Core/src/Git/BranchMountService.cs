using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using Microsoft.Extensions.Logging;

namespace NorlaRix.Core.Git;

/// <summary>
/// Resolves a branch name into something the rest of the server can serve from, and keeps
/// that mount alive until something says otherwise.
///
/// This is the piece that turns a worktree from stored data into a working tree. The rest
/// of the server only ever takes a <c>repository_path</c> argument and opens the index the
/// indexer wrote under it, so handing it a worktree directory makes branch comparison work
/// with none of those tools changing. The service is deliberately small: it takes a path
/// and a branch name and answers with a path, so it can be tested against a real
/// repository.
///
/// Exactly one mount can exist at a time: every tool resolves its index from whatever path
/// it is handed, and a "current" is unanswerable if two things can claim to be it.
/// Switching branches means releasing the mount before taking the next one, which is what
/// <see cref="Release"/> is for — without it each checkout would leak a directory.
/// </summary>
public sealed class BranchMountService : IBranchMountService, IDisposable
{
    private readonly IGitService _git;
    private readonly ILogger<BranchMountService> _log;

    // What we currently hold on disk, as distinct from what the caller was handed: the
    // caller gets back the path the index lives under, which for a pinned branch is the
    // worktree directory rather than the source repository.
    private GitWorktree? _held;
    private string? _heldRepository;
    private readonly object _gate = new();

    public BranchMountService(IGitService git, ILogger<BranchMountService> log)
    {
        _git = git;
        _log = log;
    }

    public BranchMount? Current { get; private set; }

    /// <summary>
    /// Resolve <paramref name="branch"/> to a working tree, or report why we cannot and
    /// what to use instead. A branch the user asked for that we cannot serve becomes
    /// <see cref="BranchMount.FellBack"/>, because a structural answer labelled with the
    /// wrong branch is worse than the right one labelled with the working copy.
    /// </summary>
    public async Task<BranchMount> MountAsync(string repositoryPath, string branch, CancellationToken cancellationToken = default)
    {
        // Whitespace-only input counts as no pin, and surrounding spaces are trimmed before the
        // exact ordinal name match.
        var pin = string.IsNullOrWhiteSpace(branch) ? null : branch.Trim();

        // No pin is the default and it is not a fallback: there is nothing to mount, the
        // working tree is exactly what was asked for.
        if (pin == null)
            return Settle(BranchMount.FollowingCheckout(repositoryPath));

        if (!_git.IsAvailable)
            return Settle(Fallback(repositoryPath, pin, BranchMountOutcome.GitUnavailable));
        if (!_git.IsRepository(repositoryPath))
            return Settle(Fallback(repositoryPath, pin, BranchMountOutcome.NotARepository));

        // Before anything that depends on what git considers live. A worktree whose
        // directory was deleted out from under us still sits in `worktree list --porcelain`
        // with its old .git pointer, still carries a branch, and is still not a checkout —
        // and AddWorktree refuses a branch that some *live* checkout holds. Left in place
        // that turns pinning into a permanent failure with nothing visible in the
        // repository that would say why. A deleted checkout cannot hold a branch against
        // anyone, so its registration gets collected rather than trusted.
        _git.PruneWorktrees(repositoryPath);

        // Branch names are compared case-sensitively, as git treats them.
        var match = _git.GetBranches(repositoryPath).FirstOrDefault(b => string.Equals(b.Name, pin, StringComparison.Ordinal));
        // A branch with no tip commit cannot be checked out, so it is treated like a missing
        // branch.
        if (match is null || string.IsNullOrWhiteSpace(match.Tip))
            return Settle(Fallback(repositoryPath, pin, BranchMountOutcome.BranchGone));

        // A branch that is also the working tree needs no second checkout. It is the
        // common case in practice — asking about the branch you are standing on — and
        // mounting it would mean indexing the same commit a second time into a second
        // database for no reason.
        if (match.IsCurrent)
            return Settle(new BranchMount(repositoryPath, match.Name, match.Tip, BranchMountOutcome.PinnedAndCheckedOut));

        return await MountPinnedAsync(repositoryPath, match.Name, match.Tip, cancellationToken).ConfigureAwait(false);
    }

    private async Task<BranchMount> MountPinnedAsync(string repositoryPath, string branch, string tip, CancellationToken cancellationToken)
    {
        // The worktree is added at the tip commit rather than the branch name, so a branch held by
        // another checkout does not block it.
        var worktree = await _git.AddWorktreeAsync(repositoryPath, tip, cancellationToken).ConfigureAwait(false);
        if (worktree == null)
            return Settle(Fallback(repositoryPath, branch, BranchMountOutcome.MountFailed));

        // Only a real mount hands over a worktree to hold; every other outcome settles with
        // nothing held, which releases any previous one.
        return Settle(new BranchMount(worktree.Path, branch, tip, BranchMountOutcome.Mounted), held: worktree, holdRepository: repositoryPath);
    }

    /// <summary>
    /// Give back whatever we hold, if anything. Safe to call twice and safe to call when
    /// nothing is held. Failure to remove is swallowed and the registration left for git to
    /// find next time — this runs from cleanup paths that must not throw.
    /// </summary>
    public void Release()
    {
        GitWorktree? held;
        string? repository;
        // Fields are swapped out under the lock so two concurrent releases cannot both remove the
        // same worktree.
        lock (_gate)
        {
            held = _held;
            repository = _heldRepository;
            _held = null;
            _heldRepository = null;
        }
        // Nothing held, or a hold without its repository, means there is nothing to remove.
        if (held == null || repository == null)
            return;
        try
        {
            _git.RemoveWorktree(repository, held);
        }
        catch
        {
        }
    }

    private BranchMount Settle(BranchMount mount, GitWorktree? held = null, string? holdRepository = null)
    {
        // Fallbacks are logged at warning: every one of them means structural data was
        // requested and was not delivered. A successful pin is information, not a problem.
        if (mount.FellBack)
            _log.LogWarning(
                "Branch mount fell back to the working tree: {Outcome} for '{Branch}'",
                mount.Outcome,
                mount.Branch);
        else
            _log.LogDebug(
                "Branch mount: {Outcome} branch='{Branch}' tip={Tip} source={Source}",
                mount.Outcome,
                mount.Branch,
                mount.Tip,
                mount.SourcePath);

        // Releasing the old hold and installing the new one in the same place is the whole
        // answer to "what is the current branch": there is at most one mount at a time, and
        // asking for another one demolishes the previous rather than piling up beside it.
        if (!(held != null && _held != null && string.Equals(held.Path, _held.Path, PathPolicy.Comparison)))
            Release();

        // The new hold is installed only after the old one is released, keeping at most one
        // worktree on disk.
        lock (_gate)
        {
            _held = held;
            _heldRepository = holdRepository;
        }
        // Current is set on every outcome, fallbacks included, so it always reflects the last
        // request.
        Current = mount;
        return mount;
    }

    /// <summary>
    /// A fallback carries the requested branch name but no tip, and serves from the source
    /// repository.
    /// </summary>
    private static BranchMount Fallback(string repositoryPath, string branch, BranchMountOutcome outcome) =>
        new(repositoryPath, branch, Tip: null, outcome);

    public void Dispose() => Release();
}
