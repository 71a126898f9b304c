/*
 * Passes nodes activated on the diff canvas to the bound view model's focus command.
 */
using Avalonia.Controls;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class GitNodesView : UserControl
{
    public GitNodesView()
    {
        InitializeComponent();
        DiffCanvas.NodeActivated += (_, nodeId) =>
        {
            // Does nothing unless the DataContext is a GitTabViewModel whose command accepts this
            // node id.
            if (DataContext is GitTabViewModel vm && vm.FocusNodeChangeCommand.CanExecute(nodeId))
                vm.FocusNodeChangeCommand.Execute(nodeId);
        };
    }
}
