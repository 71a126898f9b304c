using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Quick;

/// <summary>Legenda stylu krawędzi i ikony typu node'a dla aktywnego diagramu.</summary>
public partial class QuickLegendView : UserControl
{
    public QuickLegendView()
    {
        // Loads the XAML layout, whose bindings expect a QuickViewModel as DataContext.
        InitializeComponent();
    }
}
