/*
 * Keeps every registered project as a card list and a filtered view of it, and rebuilds both
 * whenever projects change, project access changes or the UI language changes. Project and access
 * changes are posted to the UI thread before Reload runs. Reload rebuilds the cards and the
 * language list, keeping the chosen language by name. It then calls Filter, which refills
 * FilteredProjects from the search text and the selected language index.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Projects page: every registered project as a card (the same card and actions as the
/// Dashboard's), narrowed by a search over name and path and by language.
/// </summary>
public sealed partial class ProjectsViewModel : PageViewModelBase
{
    private readonly IProjectManager _projects;
    private readonly DashboardViewModel _dashboard;
    private readonly DemoProjectService _demo;
    private List<ProjectCardViewModel> _all = [];

    public ProjectsViewModel(IProjectManager projects, IProjectAccess access, DashboardViewModel dashboard, DemoProjectService demo)
    {
        _projects = projects;
        _dashboard = dashboard;
        _demo = demo;
        // Reload clears and refills bound collections, so these handlers queue it on the UI thread
        // instead of running it where the event was raised.
        _projects.Changed += (_, _) => Dispatcher.UIThread.Post(Reload);
        access.Changed += (_, _) => Dispatcher.UIThread.Post(Reload);
        LocalizationManager.LanguageChanged += Reload;
        Reload();
    }

    public ObservableCollection<ProjectCardViewModel> FilteredProjects { get; } = new();

    /// <summary>"All languages", then every language the projects are written in.</summary>
    public ObservableCollection<string> BadgeStatuses { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>Position in <see cref="BadgeStatuses"/>; 0 is every language.</summary>
    [ObservableProperty]
    private int _selectedBadgeStatus;

    /// <summary>Any project of the user's own (the demo aside).</summary>
    public bool HasProjects => _all.Any(c => !c.IsDemo);

    /// <summary>Only the bundled demo is registered.</summary>
    public bool IsDemoOnly => !HasProjects && _all.Count > 0;

    public bool IsEmpty => _all.Count == 0;

    public bool ShowNoResults => _all.Count > 0 && FilteredProjects.Count == 0;

    /// <summary>
    /// The Dashboard's command is reused, so adding a project behaves the same on both pages.
    /// </summary>
    public IAsyncRelayCommand AddProjectCommand => _dashboard.AddProjectCommand;

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedBadgeStatusChanged(int value) => Filter();

    private void Reload()
    {
        // The demo project appears only while the demo service is enabled. Cards are newest first
        // by last opened time, and creation time stands in for projects never opened.
        _all = _projects.Projects
            .Where(p => !p.IsDemo || _demo.IsEnabled)
            .OrderByDescending(p => p.LastOpenedAt ?? p.CreatedAt)
            .Select(_dashboard.Card)
            .ToList();

        // The selection is kept by name because the index can shift. If "Rust" sat at index 2 and
        // a new language "Go" sorts before it, Rust moves to 3 and IndexOf finds it there. If Rust
        // is gone, IndexOf gives -1 and Math.Max resets to 0, every language.
        var selected = SelectedBadgeStatus > 0 && SelectedBadgeStatus < BadgeStatuses.Count ? BadgeStatuses[SelectedBadgeStatus] : null;
        BadgeStatuses.Clear();
        BadgeStatuses.Add(Loc.Get("Projects_AllLanguages"));
        // Null and empty language names are left out, and duplicates are collapsed before sorting.
        foreach (var language in _all.Select(c => c.LanguageName).OfType<string>().Where(l => l.Length > 0).Distinct().Order())
            BadgeStatuses.Add(language);
        // Setting the index triggers Filter only when the value changes, so Filter is also called
        // explicitly below for the rebuilt cards.
        SelectedBadgeStatus = selected is null ? 0 : Math.Max(0, BadgeStatuses.IndexOf(selected));

        Filter();
        OnPropertyChanged(nameof(HasProjects));
        OnPropertyChanged(nameof(IsDemoOnly));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void Filter()
    {
        var query = SearchText.Trim();
        // An index of 0, or one outside the list, means no language filter.
        var language = SelectedBadgeStatus > 0 && SelectedBadgeStatus < BadgeStatuses.Count ? BadgeStatuses[SelectedBadgeStatus] : null;
        FilteredProjects.Clear();
        // The language must match exactly. The trimmed query matches the name or the path ignoring
        // case, and a null path counts as empty.
        foreach (var card in _all.Where(c => language is null || c.LanguageName == language)
                     .Where(c => query.Length == 0
                         || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || (c.Path ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)))
            FilteredProjects.Add(card);
        // ShowNoResults depends on FilteredProjects, so it is raised after every filter, while the
        // other flags depend only on _all and are raised in Reload.
        OnPropertyChanged(nameof(ShowNoResults));
    }
}
