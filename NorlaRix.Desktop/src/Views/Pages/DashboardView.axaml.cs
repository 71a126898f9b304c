/*
 * Dashboard page control whose constructor builds its layout from the paired markup.
 */
using NorlaRix.Desktop.Views.Pages.Dashboard;
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            // Named controls from the markup exist only after this call.
            InitializeComponent();
        }
    }
}
