/*
 * Avalonia user control whose constructor loads its layout from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class GitConflictsView : UserControl
{
    public GitConflictsView()
    {
        InitializeComponent();
    }
}
