/*
 * Code-behind for an Avalonia user control; construction loads its markup.
 */
namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class FilesFeaturesView : Avalonia.Controls.UserControl
    {
        public FilesFeaturesView()
        {
            InitializeComponent();
        }
    }
}
