using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The shape the Architecture, Features and Surfaces sub-tabs share: a list of sections (one card
/// each, a paged list of files behind it), one of them selected, all narrowed to the app scope.
/// </summary>
public abstract partial class SectionedTabViewModel : ExplorerTabViewModel
{
    protected SectionedTabViewModel(IWorkspaceService workspace) : base(workspace)
    {
    }

    public ObservableCollection<PagedSectionViewModel> Sections { get; } = new();

    [ObservableProperty]
    private PagedSectionViewModel? _selectedSection;

    /// <summary>What the search box holds; every section is filtered on it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoMatch))]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderToggleIcon))]
    private bool _isHeaderVisible = true;

    public string HeaderToggleIcon => IsHeaderVisible ? "fa-solid fa-chevron-up" : "fa-solid fa-chevron-down";

    public bool HasSections => Sections.Count > 0;

    /// <summary>A search is on and no section has a row that matches it.</summary>
    public bool HasNoMatch => SearchQuery.Trim().Length > 0 && HasSections && Sections.All(s => !s.HasMatches);

    /// <summary>The scope the sections were last built for, with what it dropped and kept as shared.</summary>
    protected AppScopeFilter LastScope { get; private set; } = AppScopeFilter.Whole();

    /// <summary>The section to select on the next load or refresh; kept across reloads.</summary>
    public string? SelectedSectionKey { get; set; }

    /// <summary>The app the sections are narrowed to; null for the whole project.</summary>
    protected string? ScopeKey { get; private set; }

    /// <summary>A file (relative path) should be shown on the Explorer.</summary>
    public event Action<string>? RevealRequested;

    /// <summary>A file (relative path) should be shown on the relationship diagram.</summary>
    public event Action<string>? RelationshipsRequested;

    /// <summary>Sets the scope a first load starts from, without loading.</summary>
    public void SeedScope(string? appKey) => ScopeKey = appKey;

    /// <summary>Narrows to another app; a loaded tab rebuilds its sections at once.</summary>
    public async Task ApplyScopeAsync(string? appKey)
    {
        if (ScopeKey == appKey) return;
        ScopeKey = appKey;
        if (!IsLoaded) return;
        Reset();
        await EnsureLoadedAsync();
    }

    /// <summary>Selects <see cref="SelectedSectionKey"/>, or the first section when it is not there.</summary>
    public void RefreshSelection() =>
        SelectedSection = Sections.FirstOrDefault(s => s.Key == SelectedSectionKey) ?? Sections.FirstOrDefault();

    partial void OnSearchQueryChanged(string value)
    {
        foreach (var section in Sections) section.Filter(value);
    }

    [RelayCommand]
    private void ClearSearch() => SearchQuery = string.Empty;

    [RelayCommand]
    private void ToggleHeader() => IsHeaderVisible = !IsHeaderVisible;

    /// <summary>Shows a row's file on the Explorer.</summary>
    [RelayCommand]
    private void Reveal(IAppAttributed? row)
    {
        if (RelativeOf(row) is { } path) RequestReveal(path);
    }

    /// <summary>Shows a row's file on the relationship diagram.</summary>
    [RelayCommand]
    private void OpenGraph(IAppAttributed? row)
    {
        if (RelativeOf(row) is { } path) RequestRelationships(path);
    }

    private string? RelativeOf(IAppAttributed? row) =>
        row is { AbsolutePath.Length: > 0 } && Workspace.CurrentSourcePath is { } root
            ? Path.GetRelativePath(root, row.AbsolutePath).Replace('\\', '/')
            : null;

    partial void OnSelectedSectionChanged(PagedSectionViewModel? value)
    {
        if (value is not null) SelectedSectionKey = value.Key;
    }

    protected override async Task LoadAsync()
    {
        var containers = await Task.Run(Workspace.GetContainers);
        var scope = AppScopeFilter.For(containers.Set, ScopeKey);
        var sections = await Task.Run(() => BuildSections(scope));
        LastScope = scope;
        Sections.Clear();
        foreach (var section in sections)
        {
            if (SearchQuery.Length > 0) section.Filter(SearchQuery);
            Sections.Add(section);
        }
        RefreshSelection();
        // The headings and notes every sub-tab derives from its sections.
        OnPropertyChanged(string.Empty);
    }

    protected override void Clear()
    {
        Sections.Clear();
        SelectedSection = null;
        LastScope = AppScopeFilter.Whole();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The tab's sections for one scope, built off the UI thread.</summary>
    protected abstract IReadOnlyList<PagedSectionViewModel> BuildSections(AppScopeFilter scope);

    /// <summary>Every indexed file of the open project, as absolute paths.</summary>
    protected IReadOnlyList<string> AllFiles()
    {
        var tree = Workspace.GetFileTree();
        var files = new List<string>();
        void Walk(IEnumerable<NorlaRix.Core.Files.FileTreeNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.IsDirectory) Walk(node.Children);
                else files.Add(Path.Combine(tree.Root, node.RelativePath));
            }
        }
        Walk(tree.Children);
        return files;
    }

    protected void RequestReveal(string relativePath) => RevealRequested?.Invoke(relativePath);

    protected void RequestRelationships(string relativePath) => RelationshipsRequested?.Invoke(relativePath);
}
