using NorlaRix.Core.Git;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Dialogs;

/// <summary>
/// One row of the branch switcher: ToString() is what SearchableDropdown shows and filters
/// on, so the current branch carries its badge in the text itself.
/// </summary>
public sealed class GitBranchRow
{
    public GitBranchRow(GitBranch branch) => Branch = branch;

    public GitBranch Branch { get; }
    public string Name => Branch.Name;
    public bool IsCurrent => Branch.IsCurrent;
    /// <summary>
    /// Remote branches get a cloud icon, local ones a branch icon.
    /// </summary>
    public string Icon => Branch.IsRemote ? "fa-solid fa-cloud" : "fa-solid fa-code-branch";
    /// <summary>
    /// The badge is part of the text, so typing the localized "current" word also matches the
    /// current branch.
    /// </summary>
    public string Label => Branch.IsCurrent ? Branch.Name + " · " + Loc.Get("Git_Current") : Branch.Name;
    public override string ToString() => Label;
}
