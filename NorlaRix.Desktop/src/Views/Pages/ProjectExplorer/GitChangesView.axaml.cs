/*
 * Code-behind for a user control that turns a double-tap on a change item into a run of the view
 * model's change-selection command for that item.
 */
using Avalonia.Input;
using Avalonia.Controls;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class GitChangesView : UserControl
{
    public GitChangesView()
    {
        InitializeComponent();
    }

    private void OnChangeDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless the tapped control holds a GitChangeRow, the view holds a
        // GitTabViewModel, and the command accepts that row.
        if (sender is Control { DataContext: GitChangeRow row }
            && DataContext is GitTabViewModel vm
            && vm.SelectChangeCommand.CanExecute(row))
        {
            vm.SelectChangeCommand.Execute(row);
        }
    }
}
