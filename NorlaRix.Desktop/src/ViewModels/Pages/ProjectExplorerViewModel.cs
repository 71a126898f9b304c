/*
 * Holds the one project a window shows and runs its whole life: opening a registered folder (or
 * adding it when the plan has room), indexing it through the workspace with progress and cancel,
 * watching it for changes, and letting it go when it leaves the project list. Every index run goes
 * through RunAsync, which sets IsBusy, owns _indexing for that run and tells the live bridge when
 * it starts and ends. After each run the tabs are reset and only the selected one loads, and only
 * while a project is open and nothing is indexing. The constructor wires tab-to-tab jumps, watcher
 * and project-list events, and the live bridge's handlers to this instance.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Projects;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Relationships.Flow;
using NorlaRix.Core.Watching;
using NorlaRix.Core.Workspace;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;
using NorlaRix.Desktop.Services.Live;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One tab of the project explorer: its label, its glyph and the view model it shows.</summary>
public sealed partial class ExplorerTab(string labelKey, string icon, object content) : ObservableObject
{
    public string LabelKey { get; } = labelKey;
    /// <summary>
    /// Resolved on every read, so RefreshLabel only has to raise the change for a new language to
    /// show.
    /// </summary>
    public string Label => Loc.Get(LabelKey);
    public string Icon { get; } = icon;
    public object Content { get; } = content;

    [ObservableProperty]
    private bool _isSelected;

    internal void RefreshLabel() => OnPropertyChanged(nameof(Label));
}

/// <summary>
/// The project explorer: the one project the window holds — opened (and indexed, with progress and
/// cancel) through the workspace, watched and reindexed on change while auto-reindex is on — and
/// the tabs that read it. It answers the live bridge for the window.
/// </summary>
public sealed partial class ProjectExplorerViewModel : PageViewModelBase
{
    private readonly IWorkspaceService _workspace;
    private readonly IProjectManager _projects;
    private readonly IProjectAccess _access;
    private readonly INavigationService _navigation;
    private readonly IProjectCreationService _creation;
    private readonly IFileWatcher _watcher;
    private readonly LiveBridge _live;
    private readonly RelationshipsTabViewModel _relationships;
    /// <summary>
    /// Non-null only while RunAsync runs; the index callbacks handed to RunAsync read its Token
    /// with a null-forgiving operator, which holds because RunAsync creates the source before it
    /// calls them.
    /// </summary>
    private CancellationTokenSource? _indexing;

    public ProjectExplorerViewModel(
        IWorkspaceService workspace,
        IProjectManager projects,
        IProjectAccess access,
        INavigationService navigation,
        IProjectCreationService creation,
        IFileWatcher watcher,
        LiveBridge live,
        OverviewTabViewModel overview,
        SymbolsTabViewModel symbols,
        FilesTabViewModel files,
        RelationshipsTabViewModel relationships,
        PivotsTabViewModel pivots,
        ImproveTabViewModel improve,
        GitTabViewModel git,
        TerminalPanelViewModel terminal,
        IGitService gitService,
        IBranchMountService mounts,
        BranchScopeGate branchGate)
    {
        _workspace = workspace;
        _git = gitService;
        _mounts = mounts;
        _branchGate = branchGate;
        // Fire-and-forget, so the picker's event returns at once while the branch opens.
        Branch.Picked += choice => _ = PickBranchAsync(choice);
        _projects = projects;
        _access = access;
        _navigation = navigation;
        _creation = creation;
        _watcher = watcher;
        _live = live;
        _relationships = relationships;
        Files = files;
        // The order is relied on: index 2 is taken as the Files tab and index 3 as the
        // Relationships tab below, in Reveal and in the jump handlers, so reordering sends those
        // jumps to the wrong tab.
        Tabs =
        [
            new("Tab_Overview", "fa-solid fa-chart-pie", overview),
            new("Tab_Symbols", "fa-solid fa-tags", symbols),
            new("Tab_Files", "fa-solid fa-folder-tree", files),
            new("Tab_Relationships", "fa-solid fa-diagram-project", relationships),
            new("Tab_Pivots", "fa-solid fa-fire", pivots),
            new("Tab_Improve", "fa-solid fa-wand-magic-sparkles", improve),
            new("Tab_Git", "fa-solid fa-code-branch", git),
            new("Tab_Terminal", "fa-solid fa-terminal", terminal),
        ];
        // Set on the field, not the property, so OnSelectedTabChanged does not run (no load, no
        // live notification) before construction is done.
        _selectedTab = Tabs[0];
        _selectedTab.IsSelected = true;

        // A file or symbol asked for on the diagram lands on the Relationships tab, and a file the
        // node panel opens lands on the Files tab.
        files.RelationshipsRequested += path => { SelectedTab = Tabs[3]; _ = relationships.FocusFileAsync(path); };
        pivots.RelationshipsRequested += symbol => { SelectedTab = Tabs[3]; _ = relationships.FocusSymbolAsync(symbol); };
        pivots.FileRelationshipsRequested += path => { SelectedTab = Tabs[3]; _ = relationships.FocusFileAsync(path); };
        relationships.NodePanel.FileRequested += path => { SelectedTab = Tabs[2]; files.LandOnFile(path); };

        // Watcher events are posted to the UI thread; changes seen while a run is going or with no
        // project open start no reindex.
        _watcher.ChangesDetected += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (HasProject && !IsBusy) ReindexCommand.Execute(null);
        });
        _watcher.EnabledChanged += (_, _) => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsWatching)));
        // Posted, so the check runs on the UI thread after the list has changed.
        _projects.Changed += (_, _) => Dispatcher.UIThread.Post(CloseIfRemoved);
        LocalizationManager.LanguageChanged += () => { foreach (var tab in Tabs) tab.RefreshLabel(); };

        // The live bridge answers through these delegates, so what it reports always reflects this
        // instance's current state.
        _live.StateProvider = State;
        _live.OpenHandler = Open;
        _live.RevealHandler = Reveal;
        _live.FlowProvider = Flow;
        // Yields null until the Relationships tab has loaded its apps, or when no app has that
        // key.
        _live.AppLabelProvider = app => relationships.Apps?.Real.FirstOrDefault(c => c.Key == app)?.Name;
    }

    public FilesTabViewModel Files { get; }

    public IReadOnlyList<ExplorerTab> Tabs { get; }

    [ObservableProperty]
    private ExplorerTab _selectedTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectName), nameof(HasProject), nameof(IsWatching))]
    [NotifyCanExecuteChangedFor(nameof(ReindexCommand))]
    private Project? _project;

    public string ProjectName => Project?.Name ?? string.Empty;

    public bool HasProject => Project is not null;

    /// <summary>The title bar's watch chip: auto re-index is on for the open project.</summary>
    public bool IsWatching => HasProject && _watcher.Enabled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReindexCommand))]
    private bool _isBusy;

    /// <summary>Indexing progress, 0–100; the bar is indeterminate while nothing is counted yet.</summary>
    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _statusText = Loc.Get("Status_OpenToStart");

    [RelayCommand]
    private void SelectTab(ExplorerTab tab) => SelectedTab = tab;

    /// <summary>
    /// The old tab is deselected before the new one loads, so only one tab reads as selected.
    /// </summary>
    partial void OnSelectedTabChanged(ExplorerTab? oldValue, ExplorerTab newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        newValue.IsSelected = true;
        LoadSelected();
        _live.NotifyStateChanged();
    }

    /// <summary>Opens a registered project: it becomes the window's project, is indexed, then watched.</summary>
    public async Task OpenAsync(Project project)
    {
        _projects.MarkOpened(project.Id);
        _navigation.NavigateTo(this);
        Project = project;
        // Any branch checkout from the previous project is released and the view falls back to the
        // working tree before the new project opens.
        _mounts.Release();
        ViewedBranch = null;
        // Stopped first so changes in the previous folder cannot start a reindex of the new
        // project.
        _watcher.Stop();
        // A project pinned to a branch (set when it was added) opens on that branch.
        if (project.PinnedBranch is not { } pinned || !await OpenBranchAsync(project, pinned))
            await ReopenAsync(WorkspaceTarget.WorkingTree(project.Path));
        // Watching starts only if this same project is still open after the awaits (a later open
        // or a removal may have replaced it) and the workspace found a repository.
        if (Project?.Id == project.Id && _workspace.HasRepository) _watcher.Watch(project.Path);
    }

    /// <summary>
    /// A folder handed over at start (or by the OS, or by <c>dallazo</c>): its registered project, or
    /// the folder added as one when the plan has room.
    /// </summary>
    public async Task OpenFromStartupAsync(string path)
    {
        // A file path is taken as its folder; a path with no parent folder stays as given.
        var folder = File.Exists(path) ? Path.GetDirectoryName(path) ?? path : path;
        var key = PathPolicy.Normalize(folder);
        // Both sides are normalized and compared with the policy's comparison, so two spellings of
        // one folder match a single project.
        var project = _projects.Projects.FirstOrDefault(p => string.Equals(PathPolicy.Normalize(p.Path), key, PathPolicy.Comparison));
        if (project is null)
        {
            // Checked up front, and Add can still refuse with the limit exception; both cases show
            // the same limit dialog and open nothing.
            if (!_access.CanAddProject().IsAllowed)
            {
                await _creation.ShowLimitReachedAsync();
                return;
            }
            try
            {
                project = _projects.Add(folder);
            }
            catch (ProjectLimitReachedException)
            {
                await _creation.ShowLimitReachedAsync();
                return;
            }
        }
        await OpenAsync(project);
    }

    [RelayCommand(CanExecute = nameof(CanReindex))]
    private async Task ReindexAsync()
    {
        await RunAsync(progress => _workspace.ReindexAsync(progress, _indexing!.Token));
        // Tabs loaded during the run read a partial index, so they are reset and the selected one
        // loads again.
        ResetTabs();
        LoadSelected();
        _live.NotifyReindexed();
    }

    /// <summary>
    /// Project and IsBusy both notify the command, so the button's state follows them.
    /// </summary>
    private bool CanReindex() => HasProject && !IsBusy;

    /// <summary>Stops the indexing that is running; what was indexed so far stays.</summary>
    [RelayCommand]
    private void CancelIndexing() => _indexing?.Cancel();

    private async Task RunAsync(Func<IProgress<IndexProgress>, Task<IndexSummary>> index)
    {
        IsBusy = true;
        Progress = 0;
        StatusText = Loc.Get("Status_Indexing");
        // A fresh source per run, so a cancel from an earlier run cannot stop this one.
        _indexing = new CancellationTokenSource();
        _live.NotifyStateChanged();
        var progress = new Progress<IndexProgress>(p =>
        {
            // A total of zero gives 0 instead of dividing by zero; 30 of 120 files gives 25.
            Progress = p.FilesTotal == 0 ? 0 : 100.0 * p.FilesDone / p.FilesTotal;
            StatusText = $"{Loc.Get("Status_Indexing")} {p.FilesDone}/{p.FilesTotal}";
        });
        try
        {
            var summary = await index(progress);
            // Stats are saved only if a project is still open; one removed mid-run has Project
            // null.
            if (Project is { } project) _projects.UpdateStats(project.Id, summary);
            StatusText = Loc.Format("Status_Indexed", summary.Files, summary.Symbols, summary.References);
        }
        catch (OperationCanceledException)
        {
            StatusText = Loc.Get("Status_Cancelled");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            StatusText = Loc.Format("Status_Failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
            // Disposed and cleared, so CancelIndexing after the run ends does nothing.
            _indexing.Dispose();
            _indexing = null;
            _live.NotifyStateChanged();
        }
    }

    private void ResetTabs()
    {
        // Tab contents that are not explorer tab view models have nothing to reset and are
        // skipped.
        foreach (var tab in Tabs) (tab.Content as ExplorerTabViewModel)?.Reset();
    }

    private void LoadSelected()
    {
        // Fire-and-forget; EnsureLoadedAsync is expected to load only once until the next Reset.
        if (HasProject && !IsBusy && SelectedTab.Content is ExplorerTabViewModel tab) _ = tab.EnsureLoadedAsync();
    }

    /// <summary>When the open project is removed from the list, the window lets it go.</summary>
    private void CloseIfRemoved()
    {
        // Nothing happens while the open project is still listed.
        if (Project is null || _projects.Get(Project.Id) is not null) return;
        // Cancels a running index; RunAsync's finally block then clears the busy state and the
        // token source.
        _indexing?.Cancel();
        _watcher.Stop();
        Project = null;
        StatusText = Loc.Get("Status_OpenToStart");
        ResetTabs();
        _live.NotifyStateChanged();
    }

    /// <summary>
    /// Focus and App are always null here; only the project, busy state, branch, flow presence and
    /// selected tab's label key are reported.
    /// </summary>
    private LiveState State() => new(
        HasProject, Project?.Path ?? string.Empty, ProjectName, IsBusy, ViewedBranch,
        HasFlow: _relationships.Flow is not null, SelectedTab.LabelKey, Focus: null, App: null);

    /// <summary>The project's flow, once the Relationships tab has built it, for one focus or app.</summary>
    private FlowView? Flow(string? focus, bool separated, int? band, string? app)
    {
        // Null until the Relationships tab has built the flow.
        if (_relationships.Flow is not { } flow) return null;
        // With an app, that app's flow is viewed at the focus; when that gives nothing, the whole
        // flow is viewed focused on the app.
        var view = (app is null ? flow : flow.ForApp(app))?.View(focus) ?? flow.View(FocusId.ForApp(app!));
        if (separated) view = view.Separated();
        // A band is picked only from a separated view; otherwise the band number is ignored.
        return separated && band is { } lane ? view.Band(lane) : view;
    }

    private RevealResult Open(string path)
    {
        // Paths that are neither a folder nor a file are refused before any project check.
        if (!Directory.Exists(path) && !File.Exists(path)) return new RevealResult(false, "No such folder: " + path);
        if (Project is { } current)
        {
            // One window holds one project: the same one (or a path inside it) is brought forward,
            // another is refused.
            return ProjectScope.Owning([current], path) is not null
                ? new RevealResult(true, current.Name + " is open.")
                : new RevealResult(false, "This window already holds " + current.Name + ".");
        }
        // Fire-and-forget, so the bridge gets its answer while the folder opens.
        _ = OpenFromStartupAsync(path);
        return new RevealResult(true, "Opening " + path);
    }

    private RevealResult Reveal(RevealRequest request)
    {
        if (Project is null) return new RevealResult(false, "No project is open.");
        // The file is resolved against the request's root, or the project folder when no root is
        // given.
        var full = Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(request.Root) ? Project.Path : request.Root, request.File));
        var relative = Path.GetRelativePath(Project.Path, full);
        // A relative path starting with ".." lies outside the project; with project C:\p and file
        // ..\q\a.cs the result is ..\q\a.cs and the reveal is refused.
        if (relative.StartsWith("..", StringComparison.Ordinal) || !File.Exists(full)) return new RevealResult(false, request.File + " is not in " + Project.Name + ".");
        _navigation.NavigateTo(this);
        // Index 2 is the Files tab in the constructor's order.
        SelectedTab = Tabs[2];
        Files.LandOnFile(relative);
        return new RevealResult(true, "Showing " + relative);
    }
}
