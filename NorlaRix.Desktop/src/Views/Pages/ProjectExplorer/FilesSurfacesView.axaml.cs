/*
 * Avalonia user control that gets its whole layout from paired XAML.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesSurfacesView : UserControl
{
    /// <summary>
    /// Child controls exist only after InitializeComponent loads the XAML.
    /// </summary>
    public FilesSurfacesView()
        => InitializeComponent();
}
