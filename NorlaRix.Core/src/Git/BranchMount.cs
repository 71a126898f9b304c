namespace NorlaRix.Core.Git;

/// <summary>
/// What a mount actually shows the searcher — which branch the files on disk are, and just as
/// importantly whether that's the branch they asked.
/// </summary>
public sealed record BranchMount(string SourcePath, string? Branch, string? Tip, BranchMountOutcome Outcome)
{
    /// <summary>True when the files on disk ARE this branch — materialised, read-only, resettable.</summary>
    public bool IsMounted => Outcome == BranchMountOutcome.Mounted;

    /// <summary>
    /// True when the asked-for branch couldn't be shown and the files are something else. The one
    /// that must be impossible to miss: this is wrong code, not unindexed code.
    /// </summary>
    public bool FellBack => Outcome is BranchMountOutcome.GitUnavailable
                                    or BranchMountOutcome.NotARepository
                                    or BranchMountOutcome.BranchGone
                                    or BranchMountOutcome.MountFailed;

    /// <summary>True when there's no isolated tree and the source root is the answer. Not a failure.</summary>
    public bool IsWorkingTree => !IsMounted;

    /// <summary>
    /// The branch the memory context declares — what the files on disk actually are. Null when
    /// the source is the branch the agent checked out, when the asked-for branch fell
    /// back to something else, or there's no branch at all.
    ///
    /// This is the thing the Branch trailer has to declare. Declaring the asked-for branch when the
    /// files are something else is exactly the confidently-wrong-answer the trailer exists to
    /// prevent — a result the caller can see the provenance of but the provenance says nothing.
    /// </summary>
    public string? ShownBranch => FellBack ? null : Branch;

    /// <summary>
    /// No isolated tree — the source root is the whole answer, and there is nothing to
    /// clean up or keep fresh, because the agent's own checkout is already that source.
    /// </summary>
    public static BranchMount FollowingCheckout(string repositoryPath) =>
        new(repositoryPath, Branch: null, Tip: null, BranchMountOutcome.FollowingCheckout);
}
