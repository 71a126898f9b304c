using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>Relationships tab of the project explorer.</summary>
public partial class RelationshipsTab : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML; without it the tab renders empty.
    /// </summary>
    public RelationshipsTab() { InitializeComponent(); }
}
