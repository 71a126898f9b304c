/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.Views.Quick;

public partial class QuickDashboardView : UserControl
{
    public QuickDashboardView()
    {
       InitializeComponent(true);
    }
}
