/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class GitOverviewView : UserControl
{
    public GitOverviewView()
    {
        InitializeComponent();
    }
}
