/*
 * Code-behind for an Avalonia user control whose constructor only builds its markup-defined
 * content.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class GitCodeView : UserControl
{
    public GitCodeView()
    {
        // Without this call the control would display nothing.
        InitializeComponent();
    }
}
