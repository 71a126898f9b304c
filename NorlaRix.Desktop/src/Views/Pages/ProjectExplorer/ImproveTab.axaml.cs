/*
 * Avalonia user control whose constructor only builds its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class ImproveTab : UserControl
    {
        public ImproveTab()
        {
            // Controls declared in the paired markup exist only after this call.
            InitializeComponent();
        }
    }
}
