using Avalonia.Controls;
using Avalonia.Input;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>
/// The Git pane of a project: a commits/conflicts side panel, the centre overview, nodes and
/// code views with the change summary, and a changes panel on the right whose width the user
/// drags through the thumb on its left edge.
/// </summary>
public partial class GitTab : UserControl
{
    public GitTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Thumb DragDelta handler; X is the horizontal move since the previous drag event.
    /// </summary>
    private void OnChangesResize(object? sender, VectorEventArgs e)
    {
        // Without a GitTabViewModel as DataContext, drags are ignored.
        if (DataContext is GitTabViewModel vm)
            vm.ResizeChangesPanel(e.Vector.X);
    }
}
