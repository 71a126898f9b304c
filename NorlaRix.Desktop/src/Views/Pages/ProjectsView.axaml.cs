/*
 * Code-behind for an Avalonia user control that only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorlaRix.Desktop.Views.Pages
{
    public partial class ProjectsView : UserControl
    {
        public ProjectsView()
        {
            // Builds the controls declared in the matching XAML; without this call the view stays
            // empty.
            InitializeComponent();
        }
    }
}
