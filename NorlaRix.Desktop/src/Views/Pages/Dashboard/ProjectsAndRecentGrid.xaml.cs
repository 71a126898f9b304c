/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
using Avalonia.Controls;
using NorlaRix.Desktop.ViewModels.Pages.Dashboard;

namespace NorlaRix.Desktop.Views.Pages.Dashboard;
public partial class ProjectsAndRecentGrid : UserControl
{
    public ProjectsAndRecentGrid()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
