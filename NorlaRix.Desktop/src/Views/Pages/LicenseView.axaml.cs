/*
 * Code-behind for the license page; it only loads the page's markup.
 */
using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages
{
    /// <summary>
    /// LicenseView.axaml 的交互逻辑
    /// </summary>
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            // Builds the controls declared in the paired AXAML file.
            InitializeComponent();
        }
    }
}
