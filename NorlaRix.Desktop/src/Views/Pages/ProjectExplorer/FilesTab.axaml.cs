using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>
/// Project explorer's Files tab: the lens switch (Details / Code) with its map toggle, the app
/// picker / autocomplete path search, and the sub-tab strip. The sub-tab bodies are hoisted out
/// into sibling views, so this view carries only the chrome.
/// </summary>
public partial class FilesTab : UserControl
{
    /// <summary>
    /// Loads the markup, whose compiled bindings expect a FilesTabViewModel as the DataContext.
    /// </summary>
    public FilesTab() => InitializeComponent();
}
