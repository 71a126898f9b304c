/*
 * Constructs the explorer page by loading its Avalonia markup into this instance.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    public FilesExplorerView()
    {
        // Controls declared in the markup exist only after this load runs.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
