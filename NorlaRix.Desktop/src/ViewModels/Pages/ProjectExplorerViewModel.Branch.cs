using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Git;
using NorlaRix.Core.Workspace;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The title bar's branch picker: another branch is analysed from its own checkout (Pro, or the
/// demo), while the user's working tree never moves; "My checkout" goes back to it.
/// </summary>
public sealed partial class ProjectExplorerViewModel
{
    private readonly IGitService _git;
    private readonly IBranchMountService _mounts;
    private readonly BranchScopeGate _branchGate;

    public BranchSelection Branch { get; } = new();

    /// <summary>The branch analysed instead of the checkout, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewingOtherBranch), nameof(BranchTooltip))]
    private string? _viewedBranch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBranchNotice))]
    private string _branchNoticeText = string.Empty;

    public bool IsViewingOtherBranch => ViewedBranch is not null;

    public bool HasBranchNotice => BranchNoticeText.Length > 0;

    public bool CanSwitchBranch => HasProject && !IsBusy;

    public string BranchTooltip => IsBusy ? Loc.Get("Branch_PickerHint_Busy")
        : ViewedBranch is { } branch ? Loc.Format("Branch_PinnedHint", branch)
        : Loc.Get("Branch_PickerHint");

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSwitchBranch));
        OnPropertyChanged(nameof(BranchTooltip));
    }

    /// <summary>Lists the project's branches: "Follow my checkout" first; locked on Free outside the demo.</summary>
    private void RefreshBranches()
    {
        if (Project is not { } project || !_git.IsAvailable || !_git.IsRepository(project.Path))
        {
            Branch.IsAvailable = false;
            Branch.Show([], null);
            return;
        }
        var rows = BranchPicker.Rows(_git.GetBranches(project.Path).Where(b => !b.IsRemote).ToList(),
            Loc.Get("Branch_WorkingTree"), Loc.Get("Git_Current"), lockNonCurrent: !_branchGate.IsUnlocked).ToList();
        Branch.Show(rows, rows.FirstOrDefault(r => r.Name == ViewedBranch) ?? rows[0]);
        Branch.IsAvailable = true;
    }

    private async Task PickBranchAsync(BranchChoice choice)
    {
        if (Project is not { } project) return;
        if (choice.IsWorkingTree)
        {
            await BackToCheckoutAsync();
            return;
        }
        if (!_branchGate.IsUnlocked)
        {
            // Posted, so the picker finishes its own selection change before it is put back.
            Dispatcher.UIThread.Post(RefreshBranches);
            await _branchGate.OfferAsync(choice.Name!);
            return;
        }
        await OpenBranchAsync(project, choice.Name!);
    }

    /// <summary>
    /// Analyses a branch from its own checkout (the checkout itself when that branch is the one
    /// checked out); false when it can't be had, and the notice says why.
    /// </summary>
    private async Task<bool> OpenBranchAsync(Core.Models.Project project, string branch)
    {
        var mount = await _mounts.MountAsync(project.Path, branch);
        if (mount.Outcome is BranchMountOutcome.FollowingCheckout or BranchMountOutcome.PinnedAndCheckedOut)
        {
            await BackToCheckoutAsync();
            return true;
        }
        if (!mount.IsMounted)
        {
            BranchNoticeText = mount.Outcome switch
            {
                BranchMountOutcome.GitUnavailable => Loc.Get("Branch_Notice_NoGit"),
                BranchMountOutcome.NotARepository => Loc.Get("Branch_Notice_NotARepo"),
                BranchMountOutcome.BranchGone => Loc.Format("Branch_Notice_Gone", branch),
                _ => Loc.Format("Branch_Notice_MountFailed", branch),
            };
            RefreshBranches();
            return false;
        }
        BranchNoticeText = string.Empty;
        ViewedBranch = branch;
        await ReopenAsync(new WorkspaceTarget(project.Path, mount.SourcePath, branch, mount.Tip));
        return true;
    }

    [RelayCommand]
    private Task BackToCheckout() => BackToCheckoutAsync();

    private async Task BackToCheckoutAsync()
    {
        if (Project is not { } project) return;
        _mounts.Release();
        ViewedBranch = null;
        BranchNoticeText = string.Empty;
        await ReopenAsync(WorkspaceTarget.WorkingTree(project.Path));
    }

    /// <summary>Analyses the target instead of what is open, and shows every tab afresh.</summary>
    private async Task ReopenAsync(WorkspaceTarget target)
    {
        ResetTabs();
        await RunAsync(async progress => (await _workspace.OpenAsync(target, progress, _indexing!.Token)).Summary);
        // A tab shown while indexing read a partial index; it loads again now.
        ResetTabs();
        RefreshBranches();
        LoadSelected();
    }
}
