/*
 * Code-behind for the commit list view: it loads the XAML layout and turns a tap on a commit row
 * into a call to the tab view model's toggle command.
 */
using Avalonia.Controls;
using Avalonia.Input;

using NorlaRix.Desktop.ViewModels.Dialogs;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>
/// 提交列表视图（独立 UserControl）。
/// 
/// 顶部下拉框选择要浏览的分支，下方滚动列表展示该分支的提交（<c>Commits</c>），
/// 并支持"加载更多"；点击任意提交行切换其挑拣状态。
/// 
/// 底部为合并检查区：选择待合并的分支后执行检查，
/// 展示冲突文件列表（可展开，点击文件进入冲突处理）或合并结果信息。
/// </summary>
public partial class GitCommitsView : UserControl
{
    public GitCommitsView()
    {
        InitializeComponent();
    }

    /// <summary>点击提交行：触发 ToggleCommitCommand 切换该行的挑拣状态。整行可点。</summary>
    private void OnCommitTapped(object? sender, TappedEventArgs e)
    {
        // The row comes from the tapped control's DataContext and the view model from the view's
        // own. If either type does not match, or CanExecute rejects the row, the tap is ignored.
        if (sender is Control { DataContext: GitCommitRow row }
            && DataContext is GitTabViewModel vm
            && vm.ToggleCommitCommand.CanExecute(row))
        {
            vm.ToggleCommitCommand.Execute(row);
        }
    }
}
