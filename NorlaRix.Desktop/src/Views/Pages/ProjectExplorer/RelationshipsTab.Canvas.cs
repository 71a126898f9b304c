using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>The diagram's gestures and the node panel's row templates.</summary>
public partial class RelationshipsTab
{
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Metrics.ItemsPanel = new FuncTemplate<Panel?>(PivotsTab.BuildMetricTilesPanel);
        Metrics.ItemTemplate = new FuncDataTemplate<MetricTileViewModel>((_, _) => PivotsTab.BuildMetricTile());
        InfoRows.ItemsPanel = RowsPanelTemplate;
        InfoRows.ItemTemplate = new FuncDataTemplate<InfoRowViewModel>((_, _) => BuildRelationshipRow());
        Composition.ItemTemplate = LinkRowTemplate;
        Callers.ItemTemplate = Callees.ItemTemplate = new FuncDataTemplate<CallSiteRowViewModel>((_, _) => (Control)RowTemplates.BuildRelationRow(null!));
        FactGroups.ItemTemplate = new FuncDataTemplate<FactGroupViewModel>((_, _) => (Control)FactTemplates.BuildFactGroup(null!));
    }

    /// <summary>A click on a box shows it in the node panel.</summary>
    private void OnCanvasReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is RelationshipsTabViewModel vm && Canvas.NodeAt(e.GetPosition(Canvas)) is { } id) vm.SelectNode(id);
    }

    /// <summary>A double-click on a box narrows the diagram to it.</summary>
    private void OnNodeActivated(object? sender, string id)
    {
        if (DataContext is RelationshipsTabViewModel vm) _ = vm.FocusNodeAsync(id);
    }

    private void OnResetView(object? sender, RoutedEventArgs e) => Canvas.ResetView();

    private partial class FactTemplates
    {
        /// <summary>One fact line, drawn by the page's fact row template.</summary>
        public static object BuildFactRow(System.IServiceProvider serviceProvider) =>
            new ContentControl { [!ContentControl.ContentProperty] = new Avalonia.Data.Binding() };
    }
}
