/*
 * Avalonia user control that only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class ImproveChecksView : UserControl
    {
        public ImproveChecksView()
        {
            // Builds the controls declared in the paired XAML markup.
            InitializeComponent();
        }
    }
}
