/*
 * Runs a dead-code analysis over a symbol index and shows the result, setting the report as data
 * context and filling two grids from its lists.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using NorlaRix.Semantic;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class DeadCodeTab : UserControl
{
    public DeadCodeTab()
    {
        InitializeComponent();
    }

    public void Refresh(CodeSymbolIndex? index)
    {
        DataContext = null;
        DeadCodeItemsGrid.ItemsSource = null;
        AllCandidatesGrid.ItemsSource = null;
        // Clearing comes before this check, so a null index leaves both grids and the bindings
        // empty instead of keeping the previous report.
        if (index is null) return;

        // Analysis runs on the calling thread on every refresh, with nothing cached between calls.
        var analyser = new DeadCodeAnalyser(index);
        var report   = analyser.Analyse();

        // Force DataGrids to reset column creation by a null-refresh trick
        var deadGrid = DeadCodeItemsGrid;
        var allGrid  = AllCandidatesGrid;
        deadGrid.ItemsSource = null;
        allGrid.ItemsSource  = null;

        DataContext = report;

        deadGrid.ItemsSource = report.Items;
        allGrid.ItemsSource  = report.AllCandidates;
    }
}
