using System.Collections.ObjectModel;
using System.Linq;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.ViewModels.Quick;

/// <summary>
/// The dashboard quick panel: the overview counters over the most
/// recently indexed projects. It is the same read as the page, at the
/// cost of one click — which is what a secondary nav item means here.
/// </summary>
public sealed class QuickDashboardViewModel : QuickPanelViewModel
{
    /// <summary>Three rows is what fits a popup; the page has the rest.</summary>
    private const int MaxRows = 3;

    public QuickDashboardViewModel(DashboardViewModel page, string title, System.Action close, System.Action promote)
        : base(title, close, promote)
    {
        _page = page;
        // This is a snapshot of at most three cards, taken at construction, and it does not follow
        // later changes to the page's list. The counters below read through to the page instead.
        Recent = new ObservableCollection<ProjectCardViewModel>(page.RecentlyIndexed.Take(MaxRows));
    }

    // ------------------------------------------------------------------
    // Headline numbers — read straight from the page, so the two
    // surfaces cannot disagree.
    // ------------------------------------------------------------------
    private readonly DashboardViewModel _page;

    public int ProjectCount => _page.ProjectCount;
    public string TotalSymbols => _page.TotalSymbols;
    public string TotalFiles => _page.TotalFiles;
    public string TotalReferences => _page.TotalReferences;

    /// <summary>Most recently indexed first — the dashboard's own order.</summary>
    public ObservableCollection<ProjectCardViewModel> Recent { get; }

    /// <summary>
    /// False when the page had no recently indexed projects at construction.
    /// </summary>
    public bool HasRecent => Recent.Count > 0;
}
