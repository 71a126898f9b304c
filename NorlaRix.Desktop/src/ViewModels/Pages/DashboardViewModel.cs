/*
 * Builds the dashboard's project lists and totals and keeps them current. The constructor runs
 * Reload once, and any change from the project manager, project access or semantic store posts
 * Reload to the UI thread. Reload filters out the demo, recomputes the totals and both card lists,
 * then starts a background deep stack analysis whose results are posted back to each card. Every
 * card gets this view model's open, remove, reveal, terminal and use callbacks, so actions taken
 * on a card are handled here.
 */
using System.Collections.ObjectModel;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The dashboard is the application's entry point. It surfaces recent projects, an
/// "add project" call to action, and aggregate indexing statistics.
/// </summary>
public sealed partial class DashboardViewModel : PageViewModelBase
{
    private readonly IProjectManager _projects;
    private readonly ProjectExplorerViewModel _explorer;
    private readonly INavigationService _navigation;
    private readonly IProjectCreationService _creation;
    private readonly IConfirmationService _confirm;
    private readonly IExternalLauncher _launcher;
    private readonly IStackDetector _stacks;
    private readonly ISemanticStore _semantic;
    private readonly LicenseViewModel _license;
    private readonly IProjectRemovalService _removal;
    private readonly IProjectAccess _access;
    private readonly DemoProjectService _demo;

    /// <summary>Recently opened projects, most recent first.</summary>
    public ObservableCollection<ProjectCardViewModel> Recent { get; } = new();

    /// <summary>Projects with a current index, most recently indexed first.</summary>
    public ObservableCollection<ProjectCardViewModel> RecentlyIndexed { get; } = new();

    [ObservableProperty] private int _projectCount;
    [ObservableProperty] private bool _hasProjects;
    [ObservableProperty] private bool _hasRecentlyIndexed;
    [ObservableProperty] private string _totalSymbols = "0";
    [ObservableProperty] private string _totalFiles = "0";
    [ObservableProperty] private string _totalReferences = "0";
    [ObservableProperty] private bool _showDemoOffer;

    public DashboardViewModel(
        IProjectManager projects,
        ProjectExplorerViewModel explorer,
        INavigationService navigation,
        IProjectCreationService creation,
        IConfirmationService confirm,
        IExternalLauncher launcher,
        IStackDetector stacks,
        IProjectAccess access,
        IProjectRemovalService removal,
        DemoProjectService demo,
        LicenseViewModel license,
        ISemanticStore semantic)
    {
        _semantic = semantic;
        _demo = demo;
        _projects = projects;
        _access = access;
        _removal = removal;
        _license = license;
        _explorer = explorer;
        _navigation = navigation;
        _creation = creation;
        _confirm = confirm;
        _launcher = launcher;
        _stacks = stacks;

        // Reload is posted rather than called so the bound collections and properties are only
        // changed on the UI thread, whichever thread raises the event.
        _projects.Changed += (_, _) => Dispatcher.UIThread.Post(Reload);
        _access.Changed += (_, _) => Dispatcher.UIThread.Post(Reload);
        _semantic.Changed += _ => Dispatcher.UIThread.Post(Reload);
        Reload();
    }

    private void Reload()
    {
        var showDemo = _demo.IsEnabled;
        // The demo stays in `all` only while it is enabled, and `projects` never contains it. So
        // the demo can appear as a card but never adds to the totals: two real projects plus an
        // enabled demo give a ProjectCount of 2 and up to three cards.
        var all = _projects.Projects.Where(p => !p.IsDemo || showDemo).ToList();
        var projects = all.Where(p => !p.IsDemo).ToList();
        ProjectCount = projects.Count;
        HasProjects = projects.Count > 0;
        TotalSymbols = projects.Sum(p => p.SymbolCount).ToString("N0");
        TotalFiles = projects.Sum(p => p.FileCount).ToString("N0");
        TotalReferences = projects.Sum(p => p.ReferenceCount).ToString("N0");
        // The demo offer is shown only when there are no real projects and an enabled demo exists.
        ShowDemoOffer = !HasProjects && all.Any(p => p.IsDemo);

        Recent.Clear();
        // Projects that were never opened are ranked by their creation time, and at most six cards
        // are kept.
        foreach (var project in all.OrderByDescending(p => p.LastOpenedAt ?? p.CreatedAt).Take(6))
        {
            Recent.Add(Card(project));
        }

        RecentlyIndexed.Clear();
        // Only projects that have been indexed are listed, newest index first, capped at six.
        var indexed = all.Where(p => p.LastIndexedAt is not null).OrderByDescending(p => p.LastIndexedAt).Take(6).ToList();
        HasRecentlyIndexed = indexed.Count > 0;
        foreach (var project in indexed)
        {
            RecentlyIndexed.Add(Card(project));
        }

        // Not awaited, so cards first show the quick Analyze result from Card and receive the deep
        // result later.
        _ = RefreshStacksAsync();
    }

    /// <summary>
    /// The quick stack analysis and the semantic load run synchronously for each card. The app name
    /// is null when the loaded semantic data has no App.
    /// </summary>
    internal ProjectCardViewModel Card(Project project)
        => new(project, OpenAsync, RemoveAsync, Reveal, OpenTerminal, _stacks.Analyze(project.Path), _access.IsLocked(project.Id), UseProject, SwitchBlockedTip(), _semantic.Load(project.Path).App?.Name);

    /// <summary>
    /// If access grants the switch, the view reloads. Otherwise an upgrade prompt names the
    /// currently active project (empty if it isn't found) and navigates to the license page on
    /// confirm.
    /// </summary>
    private async void UseProject(Project project)
    {
        if (_access.UseProject(project.Id))
        {
            Reload();
            return;
        }

        var active = _projects.Projects.FirstOrDefault(p => p.Id == _access.ActiveProjectId);
        if (await _confirm.ConfirmAsync(Loc.Get("Switch_Title"), Loc.Format("Switch_Blocked", active?.Name ?? string.Empty, project.Name), Loc.Get("Limit_Upgrade"), false, "fa-solid fa-gem", Loc.Get("Limit_NotNow")))
        {
            _navigation.NavigateTo(_license);
        }
    }

    /// <summary>Runs the deep stack analysis for each card off the UI thread, then posts
    /// each result back to its card on the UI thread.</summary>
    private async Task RefreshStacksAsync()
    {
        // The cards are snapshotted because a Reload posted during the awaits clears and refills
        // both collections. A project in both lists is analysed once per card.
        foreach (var card in Recent.Concat(RecentlyIndexed).ToList())
        {
            // ConfigureAwait(false) keeps the remaining loop off the UI thread, which is why the
            // Stack assignment must be posted back.
            var deep = await _stacks.AnalyzeDeepAsync(card.Project.Path).ConfigureAwait(false);
            Dispatcher.UIThread.Post(() => card.Stack = deep);
        }
    }

    private void Reveal(Project project) => _launcher.RevealInFileManager(project.Path);

    private void OpenTerminal(Project project) => _launcher.OpenTerminal(project.Path);

    [RelayCommand]
    private async Task AddProjectAsync()
    {
        var project = await _creation.CreateAsync();
        if (project is not null)
        {
            await OpenAsync(project);
        }
    }

    [RelayCommand]
    private async Task OpenDemoAsync()
    {
        var demo = _projects.Projects.FirstOrDefault(static p => p.IsDemo);
        if (demo is not null)
        {
            await OpenAsync(demo);
        }
    }

    private async Task OpenAsync(Project project)
    {
        // A demo project opens only if EnsureAsync succeeds. Otherwise a notice is shown, and the
        // project is neither marked opened nor navigated to.
        if (project.IsDemo && !await _demo.EnsureAsync())
        {
            await _confirm.ConfirmAsync(Loc.Get("Demo_Unavailable_Title"), Loc.Get("Demo_Unavailable_Message"), Loc.Get("Common_Ok"), false, "fa-solid fa-triangle-exclamation");
            return;
        }
        _projects.MarkOpened(project.Id);
        _navigation.NavigateTo(_explorer);
        _explorer.OpenAsync(project);
    }

    private Task RemoveAsync(Project project) => _removal.RemoveAsync(project);

    private async Task OfferProAsync(string title, string message, string? confirmText = null)
    {
        if (await _confirm.ConfirmAsync(title, message, confirmText ?? Loc.Get("Limit_Upgrade"), false, "fa-solid fa-gem", Loc.Get("Limit_NotNow")))
        {
            _navigation.NavigateTo(_license);
        }
    }

    /// <summary>
    /// A null tip means switching is still allowed; otherwise the card shows why it is blocked.
    /// </summary>
    private string? SwitchBlockedTip() => _access.CanSwitch ? null : Loc.Get("Card_SwitchSpent");
}
