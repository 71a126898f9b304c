/*
 * Avalonia code-behind for a user control that only loads its markup layout.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesArchitectureView : UserControl
{
    public FilesArchitectureView()
    {
        // Builds the child controls declared in the matching XAML file.
        InitializeComponent();
    }
}
