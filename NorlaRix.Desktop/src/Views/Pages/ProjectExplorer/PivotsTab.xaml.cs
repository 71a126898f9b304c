/*
 * Code-behind that turns double-taps in this tab into relationship-opening commands on the view
 * model, passing the currently selected pivot or file pivot.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class PivotsTab : UserControl
{
    private void OnPivotDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Acts only when the DataContext is a PivotsTabViewModel and the command accepts the
        // current selection; otherwise the tap is ignored.
        if (DataContext is PivotsTabViewModel vm &&
            vm.OpenRelationshipsCommand.CanExecute(vm.SelectedPivot))
        {
            vm.OpenRelationshipsCommand.Execute(vm.SelectedPivot);
        }
    }

    private void OnFilePivotDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Same guard as the pivot handler, applied to the file pivot selection.
        if (DataContext is PivotsTabViewModel vm &&
            vm.OpenFileRelationshipsCommand.CanExecute(vm.SelectedFilePivot))
        {
            vm.OpenFileRelationshipsCommand.Execute(vm.SelectedFilePivot);
        }
    }
}
