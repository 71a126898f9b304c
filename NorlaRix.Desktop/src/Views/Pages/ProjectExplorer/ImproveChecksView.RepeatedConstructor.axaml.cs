/*
 * Avalonia user control whose constructor just builds its XAML-declared content.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class ImproveChecksView : UserControl
{
    public ImproveChecksView()
    {
        InitializeComponent();
    }
}
