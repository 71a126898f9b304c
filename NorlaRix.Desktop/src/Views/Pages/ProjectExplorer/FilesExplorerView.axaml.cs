/*
 * Code-behind for the files explorer view. It builds item templates in code for the metric and
 * link lists, and hands tree taps to the FileExplorerViewModel held in DataContext. A double-tap
 * runs the relationships command; a single-tap shows details for the tapped node.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    public FilesExplorerView()
    {
        InitializeComponent();
        Metrics.ItemTemplate = new FuncDataTemplate<MetricTileViewModel>((_, _) => BuildMetricCard());
        // One template instance serves both the depends-on and needed-by lists.
        DependsOn.ItemTemplate = NeededBy.ItemTemplate = new FuncDataTemplate<FileLinkRow>((_, _) => BuildRevealLinkRow());
    }

    // Double-click opens the relationships dialog
    private void OnFileDoubleTapped(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FileExplorerViewModel vm) return;
        // Acts on the current selection rather than the tapped element, and does nothing if the
        // command refuses it.
        if (vm.OpenFileRelationshipsCommand.CanExecute(vm.SelectedFileNode))
        {
            vm.OpenFileRelationshipsCommand.Execute(vm.SelectedFileNode);
        }
    }

    // Single-click shows details panel
    private void OnFileTapped(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FileExplorerViewModel vm) return;
        // find the node corresponding to clicked item: the Presenter's DataContext
        if (e.Source is not Control control) return;

        // Walk up to find a TreeViewItem/TemplatePresenter with FileTreeNodeViewModel as DataContext
        Control? current = control;
        // The nearest ancestor carrying a node wins. If no ancestor has one, or the chain reaches
        // a parent that is not a Control, nothing is shown.
        while (current is not null)
        {
            if (current.DataContext is FileTreeNodeViewModel node)
            {
                vm.ShowFileDetails(node);
                break;
            }
            current = current.Parent as Control;
        }
    }
}
