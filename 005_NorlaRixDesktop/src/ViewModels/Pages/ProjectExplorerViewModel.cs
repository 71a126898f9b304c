using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Projects;
using NorlaRix.Core.Watching;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The project explorer: the one project the window holds, opened (and indexed when it has no
/// index yet) through the workspace, and the tabs that read it.
/// </summary>
public sealed partial class ProjectExplorerViewModel : PageViewModelBase
{
    private readonly IWorkspaceService _workspace;
    private readonly IProjectManager _projects;
    private readonly IProjectAccess _access;
    private readonly INavigationService _navigation;
    private readonly IProjectCreationService _creation;
    private readonly IFileWatcher _watcher;

    public ProjectExplorerViewModel(
        IWorkspaceService workspace,
        IProjectManager projects,
        IProjectAccess access,
        INavigationService navigation,
        IProjectCreationService creation,
        IFileWatcher watcher,
        FilesTabViewModel files)
    {
        _workspace = workspace;
        _projects = projects;
        _access = access;
        _navigation = navigation;
        _creation = creation;
        _watcher = watcher;
        Files = files;
    }

    public FilesTabViewModel Files { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProjectName), nameof(HasProject), nameof(IsWatching))]
    private Project? _project;

    public string ProjectName => Project?.Name ?? string.Empty;

    public bool HasProject => Project is not null;

    /// <summary>The title bar's watch chip: auto re-index is on for the open project.</summary>
    public bool IsWatching => HasProject && _watcher.Enabled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReindexCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = Loc.Get("Status_OpenToStart");

    /// <summary>Opens a registered project: it becomes the window's project and is indexed.</summary>
    public async Task OpenAsync(Project project)
    {
        _projects.MarkOpened(project.Id);
        _navigation.NavigateTo(this);
        Project = project;
        Files.Reset();
        await RunAsync(async () => (await _workspace.OpenAsync(project.Path)).Summary);
    }

    /// <summary>
    /// A folder handed over at start (or by the OS): its registered project, or the folder added as
    /// one when the plan has room.
    /// </summary>
    public async Task OpenFromStartupAsync(string path)
    {
        var folder = File.Exists(path) ? Path.GetDirectoryName(path) ?? path : path;
        var key = PathPolicy.Normalize(folder);
        var project = _projects.Projects.FirstOrDefault(p => string.Equals(PathPolicy.Normalize(p.Path), key, PathPolicy.Comparison));
        if (project is null)
        {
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
    private Task ReindexAsync() => RunAsync(() => _workspace.ReindexAsync());

    private bool CanReindex() => HasProject && !IsBusy;

    private async Task RunAsync(Func<Task<IndexSummary>> index)
    {
        IsBusy = true;
        StatusText = Loc.Get("Status_Indexing");
        try
        {
            var summary = await index();
            if (Project is { } project) _projects.UpdateStats(project.Id, summary);
            StatusText = Loc.Format("Status_Indexed", summary.Files, summary.Symbols, summary.References);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            StatusText = Loc.Format("Status_Failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
