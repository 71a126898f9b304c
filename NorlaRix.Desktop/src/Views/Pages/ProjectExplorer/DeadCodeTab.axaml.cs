/*
 * Avalonia user control whose code only loads its markup-defined layout.
 */
using Avalonia.Controls;
using NorlaRix.Desktop.ViewModels.Pages.ProjectExplorer;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class DeadCodeTab : UserControl
{
    public DeadCodeTab()
    {
        // Named controls from the markup exist only after this call.
        InitializeComponent();
    }
}
