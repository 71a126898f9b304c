using CommunityToolkit.Mvvm.ComponentModel;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// A tab of the project explorer: it reads the open project through the workspace, loads once on
/// first show, and forgets what it loaded when the project changes.
/// </summary>
public abstract partial class ExplorerTabViewModel : PageViewModelBase
{
    private Task? _loading;

    /// <summary>The last load started, which the next one waits for.</summary>
    private Task _lastLoad = Task.CompletedTask;

    protected ExplorerTabViewModel(IWorkspaceService workspace) => Workspace = workspace;

    protected IWorkspaceService Workspace { get; }

    [ObservableProperty]
    private bool _isLoading;

    public bool IsLoaded { get; private set; }

    /// <summary>Loads the tab the first time it is asked for; later calls share that load.</summary>
    public Task EnsureLoadedAsync() => _loading ??= _lastLoad = RunLoadAsync(_lastLoad);

    /// <summary>Drops what was loaded, so the next show loads the open project afresh.</summary>
    public void Reset()
    {
        _loading = null;
        IsLoaded = false;
        Clear();
    }

    private async Task RunLoadAsync(Task replaced)
    {
        // A load that Reset replaced may still be running: it finishes first, so it never
        // overwrites what this newer one shows.
        try { await replaced; } catch { }
        if (!Workspace.HasRepository) return;
        IsLoading = true;
        try
        {
            await LoadAsync();
            IsLoaded = true;
        }
        catch
        {
            // A failed load is tried again on the next show.
            _loading = null;
            throw;
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected abstract Task LoadAsync();

    protected abstract void Clear();
}
