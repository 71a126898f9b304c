using Avalonia.Controls;

namespace NorlaRix.Desktop.Views.Pages;

/// <summary>The Legend page over <see cref="ViewModels.Pages.HelpViewModel"/>.</summary>
public partial class HelpView : UserControl
{
    public HelpView() => InitializeComponent();
}
