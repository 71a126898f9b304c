using System;
using System.Threading.Tasks;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Files tab. It owns a sub-rail: the file Explorer, the Architecture view,
/// the Features view and the Surfaces view. The Explorer is the default.
///
/// Three of those sub-tabs share one shape —
/// <see cref="SectionedTabViewModel"/>. Architecture groups files by role,
/// Features by domain and Surfaces by URL area.
/// </summary>
public sealed partial class FilesTabViewModel : ExplorerTabViewModel
{
    /// <summary>
    /// Sub-tab index: 0 Explorer, 1 Architecture, 2 Features, 3 Surfaces. Every property derived
    /// from it is listed here so bindings refresh when it changes; a new derived property must be
    /// added to this list too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsExplorerSubTab),
        nameof(IsArchitectureSubTab),
        nameof(IsFeaturesSubTab),
        nameof(IsSurfacesSubTab),
        nameof(ActiveSection),
        nameof(HasActiveSection),
        nameof(ActiveSearch),
        nameof(ShowAppPicker))]
    private int _selectedSubTab;

    /// <summary>
    /// The four sub-tab view models and the scope strip are injected and kept for the tab's
    /// lifetime. The handlers wired below are never detached, so they live exactly as long as these
    /// instances.
    /// </summary>
    public FilesTabViewModel(
        IWorkspaceService workspace,
        FileExplorerViewModel explorer,
        ArchitectureViewModel architecture,
        FeaturesViewModel features,
        SurfacesViewModel surfaces,
        FilesAppScopeViewModel appScope) : base(workspace)
    {
        Explorer = explorer;
        Architecture = architecture;
        Features = features;
        Surfaces = surfaces;
        AppScope = appScope;

        // The handler is async, so the strip awaits the three sections being re-scoped in order.
        AppScope.ScopeChanged += PushScopeAsync;

        // The sections talk to this tab rather than to each other: a double-clicked
        // file has to turn up on the Explorer.
        Architecture.RevealRequested += LandOnFile;
        Features.RevealRequested += LandOnFile;
        Surfaces.RevealRequested += LandOnFile;

        // All four sub-tabs, the Explorer included, can ask for a relationship diagram; each
        // request is relayed unchanged through this tab's own event.
        Explorer.RelationshipsRequested += Bubble;
        Architecture.RelationshipsRequested += Bubble;
        Features.RelationshipsRequested += Bubble;
        Surfaces.RelationshipsRequested += Bubble;
    }

    public FileExplorerViewModel Explorer { get; }

    public ArchitectureViewModel Architecture { get; }

    public FeaturesViewModel Features { get; }

    public SurfacesViewModel Surfaces { get; }

    /// <summary>
    /// Asks the window to show the full relationship diagram of one file. This tab
    /// relays it no matter which of the four sub-tabs asked.
    /// </summary>
    public event Action<string>? RelationshipsRequested;

    private void Bubble(string relativePath) => RelationshipsRequested?.Invoke(relativePath);

    public bool IsExplorerSubTab => SelectedSubTab == 0;

    public bool IsArchitectureSubTab => SelectedSubTab == 1;

    public bool IsFeaturesSubTab => SelectedSubTab == 2;

    public bool IsSurfacesSubTab => SelectedSubTab == 3;

    /// <summary>
    /// The section the rail is on, or null while the Explorer is the active
    /// sub-tab.
    /// </summary>
    public SectionedTabViewModel? ActiveSection => SelectedSubTab switch
    {
        1 => Architecture,
        2 => Features,
        3 => Surfaces,
        _ => null,
    };

    public bool HasActiveSection => ActiveSection is not null;

    /// <summary>
    /// What the choice strip's start stands for: the whole project or one app.
    /// </summary>
    public FilesAppScopeViewModel AppScope { get; }

    /// <summary>Shows the shared strip over the three sections, hiding it over the Explorer.</summary>
    public bool ShowAppPicker => HasActiveSection && AppScope.HasAppChoices;

    /// <summary>
    /// What the title bar's search box is bound to on this tab: the active sub-tab.
    /// </summary>
    public object? ActiveSearch => SelectedSubTab switch
    {
        0 => Explorer,
        1 => Architecture,
        2 => Features,
        3 => Surfaces,
        _ => null,
    };

    /// <summary>The sub-tab rail. Argument is the sub-tab index as a string.</summary>
    [RelayCommand]
    private async Task SelectSubTab(string? index)
    {
        // A missing or non-numeric argument leaves the rail where it is. Any other integer is
        // accepted; indexes outside 0–3 load the Explorer but turn every Is…SubTab flag off.
        if (!int.TryParse(index, out var i))
        {
            return;
        }

        SelectedSubTab = i;
        await ActivateSubTabAsync();
    }

    /// <summary>
    /// Any index that is not 1–3 falls back to loading the Explorer.
    /// </summary>
    private Task ActivateSubTabAsync() => SelectedSubTab switch
    {
        1 => Architecture.EnsureLoadedAsync(),
        2 => Features.EnsureLoadedAsync(),
        3 => Surfaces.EnsureLoadedAsync(),
        _ => Explorer.EnsureLoadedAsync(),
    };

    /// <summary>
    /// Opens Architecture on one role group, Features on one feature, or Surfaces on
    /// one area. The whole-project scope is restored first.
    /// </summary>
    public void ShowSection(FilesSectionTarget target)
    {
        // Any family other than Role or Feature lands on Surfaces.
        var (tab, view) = target.Family switch
        {
            FilesSectionFamily.Role => (1, (SectionedTabViewModel)Architecture),
            FilesSectionFamily.Feature => (2, Features),
            _ => (3, Surfaces),
        };

        // The rail switches at once, while the section loads in the background; the task is
        // discarded, so an exception thrown inside it is never observed here.
        SelectedSubTab = tab;
        _ = ShowSectionAsync(view, target.Key);
    }

    private async Task ShowSectionAsync(SectionedTabViewModel view, string key)
    {
        // The scope is reset to the whole project before the key is applied, so an app scope
        // cannot hide the requested group.
        await AppScope.SelectWholeProjectAsync();

        // The key is set before loading so that a first load can already honour it.
        // RefreshSelection then reapplies it if the section had been loaded earlier.
        view.SelectedSectionKey = key;
        await view.EnsureLoadedAsync();
        view.RefreshSelection();
    }

    /// <summary>
    /// The choice strip's start, forwarded to the three sections. A picked app is
    /// ignored while the scope is not unlocked.
    /// </summary>
    private async Task PushScopeAsync(string? appKey)
    {
        // An empty or null key means the whole project. A non-empty key is reduced to null while
        // the scope is locked, so a locked strip always shows the whole project.
        if (appKey is { Length: > 0 } && !AppScope.IsUnlocked)
        {
            appKey = null;
        }

        // The sections are re-scoped one after another, never in parallel; each await finishes
        // before the next section starts.
        await Architecture.ApplyScopeAsync(appKey);
        await Features.ApplyScopeAsync(appKey);
        await Surfaces.ApplyScopeAsync(appKey);
    }

    public void LandOnFile(string relativePath)
    {
        // The Explorer is selected first so the revealed file is on screen when RevealAndShow
        // runs.
        SelectedSubTab = 0;
        Explorer.RevealAndShow(relativePath);
    }

    protected override async Task LoadAsync()
    {
        // Service reads, so they run off the UI thread.
        var containers = await Task.Run(Workspace.GetContainers);
        // Both reads are awaited in turn: the file count is fetched only after the containers have
        // arrived.
        var fileCount = await Task.Run(() => Workspace.GetStats().Files);
        var scopeNote = Loc.Get("Relationships_WholeProject");

        AppScope.Apply(containers, fileCount, scopeNote);
        // ShowAppPicker depends on AppScope.HasAppChoices, which the attribute on _selectedSubTab
        // does not track, so it is raised by hand after Apply.
        OnPropertyChanged(nameof(ShowAppPicker));

        // A freshly built section carries the rail's own scope.
        var scope = AppScope.ScopeKey;

        // Seeding happens before any section loads, so its first build already uses the rail's
        // scope.
        Architecture.SeedScope(scope);
        Features.SeedScope(scope);
        Surfaces.SeedScope(scope);

        // The Explorer is always loaded, even when another sub-tab is active, because a reveal
        // request can land on it at any time. The active sub-tab loads next; if that is the
        // Explorer, it is asked twice.
        await Explorer.EnsureLoadedAsync();
        await ActivateSubTabAsync();
    }

    protected override void Clear()
    {
        Explorer.Reset();
        Architecture.Reset();
        Features.Reset();
        Surfaces.Reset();
        AppScope.Clear();
        // Cleared app choices hide the picker; the notification is raised for the same reason as
        // in LoadAsync.
        OnPropertyChanged(nameof(ShowAppPicker));
    }
}
