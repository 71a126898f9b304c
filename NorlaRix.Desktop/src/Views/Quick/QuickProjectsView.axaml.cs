using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Quick;

/// <summary>The Projects quick card: the recent projects, as the Projects page lists them.</summary>
public partial class QuickProjectsView : UserControl
{
    public QuickProjectsView() => InitializeComponent();
}
