/*
 * Builds the explorer view by loading its XAML-defined layout when the control is constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using NorlaRix.Core.Models;
using NorlaRix.Desktop.ViewModels;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    public FilesExplorerView()
    {
        // Must run first so the XAML-defined child controls exist before anything uses them.
        InitializeComponent();
    }
}
