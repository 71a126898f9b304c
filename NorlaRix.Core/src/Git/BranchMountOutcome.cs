/*
 * Seven possible results of mounting a branch.
 */
namespace NorlaRix.Core.Git;

public enum BranchMountOutcome
{
    FollowingCheckout,
    PinnedAndCheckedOut,
    Mounted,
    GitUnavailable,
    NotARepository,
    BranchGone,
    MountFailed,
}
