/*
 * Code-behind for an Avalonia user control whose layout is declared in XAML.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NorlaRix.Desktop.Views.Quick;

public partial class QuickSettingsView : UserControl
{
    public QuickSettingsView()
    {
        // Builds the XAML-declared controls, which do not exist until this runs.
        InitializeComponent();
    }
}
