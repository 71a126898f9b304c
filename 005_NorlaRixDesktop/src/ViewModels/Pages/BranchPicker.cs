using NorlaRix.Core.Git;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One row of a branch chooser: the working tree (no name) or one branch.</summary>
public sealed record BranchChoice(string? Name, string Title, string Icon, bool IsLocked)
{
    public bool IsWorkingTree => Name is null;

    public override string ToString() => Title;
}

/// <summary>The rows of a branch chooser.</summary>
public static class BranchPicker
{
    /// <summary>
    /// "Follow my checkout" first, then every branch; the checked-out one says so. With
    /// <paramref name="lockNonCurrent"/> every branch row is locked, leaving only the checkout open.
    /// </summary>
    public static IEnumerable<BranchChoice> Rows(IReadOnlyList<GitBranch> branches, string workingTreeLabel, string currentLabel, bool lockNonCurrent)
    {
        yield return new BranchChoice(null, workingTreeLabel, "fa-solid fa-eye", false);
        foreach (var branch in branches)
            yield return new BranchChoice(
                branch.Name,
                branch.IsCurrent ? $"{branch.Name} · {currentLabel}" : branch.Name,
                branch.IsRemote ? "fa-solid fa-cloud" : "fa-solid fa-code-branch",
                lockNonCurrent);
    }
}
