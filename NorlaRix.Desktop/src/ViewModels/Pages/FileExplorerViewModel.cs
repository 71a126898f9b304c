using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Files tab's Explorer: the project's folder tree (narrowed by the search box), the file
/// picked in it, and that file's details or code.
/// </summary>
public sealed partial class FileExplorerViewModel : ExplorerTabViewModel
{
    /// <summary>How many matching files the search box offers at most.</summary>
    private const int MaxHits = 50;

    public FileExplorerViewModel(IWorkspaceService workspace) : base(workspace)
    {
        Detail = new FileDetailViewModel(workspace);
        Detail.RevealRequested += (path, _) => RevealAndShow(path);
        Detail.MapRequested += path => RelationshipsRequested?.Invoke(path);
    }

    public ObservableCollection<FileTreeNodeViewModel> Roots { get; } = new();

    /// <summary>The top of the tree that the search leaves showing.</summary>
    public ObservableCollection<FileTreeNodeViewModel> VisibleRoots { get; } = new();

    public FileDetailViewModel Detail { get; }

    [ObservableProperty]
    private FileTreeNodeViewModel? _selectedFileNode;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<FileTreeNodeViewModel> _searchHits = [];

    [ObservableProperty]
    private bool _searchOpen;

    /// <summary>A search is on and no file or folder matches it.</summary>
    [ObservableProperty]
    private bool _hasNoMatch;

    /// <summary>A file (relative path) should be shown on the relationship diagram.</summary>
    public event Action<string>? RelationshipsRequested;

    /// <summary>A file asked for before the tree was there, shown once it is loaded.</summary>
    private string? _pendingReveal;

    protected override async Task LoadAsync()
    {
        var tree = await Task.Run(Workspace.GetFileTree);
        Roots.Clear();
        // The tree starts at the indexed files' common folder; its paths are made the project's own.
        var prefix = tree is { Root.Length: > 0 } && Workspace.CurrentSourcePath is { } source
            ? Path.GetRelativePath(source, tree.Root).Replace('\\', '/') + "/" : "./";
        foreach (var node in tree.Children) Roots.Add(new FileTreeNodeViewModel(prefix == "./" ? node : Rebased(node, prefix)));
        ApplySearch(SearchQuery);
        if (_pendingReveal is { } pending)
        {
            _pendingReveal = null;
            RevealAndShow(pending);
        }
    }

    private static FileTreeNode Rebased(FileTreeNode node, string prefix) =>
        node with { RelativePath = prefix + node.RelativePath, Children = node.Children.Select(c => Rebased(c, prefix)).ToList() };

    protected override void Clear()
    {
        Roots.Clear();
        VisibleRoots.Clear();
        SelectedFileNode = null;
        Detail.Show(null);
    }

    partial void OnSearchQueryChanged(string value) => ApplySearch(value);

    private void ApplySearch(string query)
    {
        var q = query.Trim();
        var kept = Roots.Where(r => r.ApplyFilter(q)).ToList();
        VisibleRoots.Clear();
        foreach (var root in kept) VisibleRoots.Add(root);
        SearchHits = q.Length == 0 ? [] : kept.SelectMany(r => r.VisibleFiles()).Take(MaxHits).ToList();
        SearchOpen = SearchHits.Count > 0;
        HasNoMatch = q.Length > 0 && kept.Count == 0;
    }

    [RelayCommand]
    private void ClearSearch() => SearchQuery = string.Empty;

    [RelayCommand]
    private void GoToHit(FileTreeNodeViewModel? hit)
    {
        if (hit is null) return;
        SearchOpen = false;
        RevealAndShow(hit.RelativePath);
    }

    [RelayCommand]
    private void RevealInTree(string? relativePath)
    {
        if (relativePath is not null) RevealAndShow(relativePath);
    }

    /// <summary>Shows one file's details beside the tree.</summary>
    public void ShowFileDetails(FileTreeNodeViewModel node)
    {
        SelectedFileNode = node;
        Detail.Show(node.IsFile && Workspace.CurrentSourcePath is { } root
            ? Workspace.GetFileDetails(Path.Combine(root, node.RelativePath))
            : null);
    }

    /// <summary>Opens the folders down to a file and selects it.</summary>
    public void RevealAndShow(string relativePath)
    {
        var wanted = relativePath.Replace('\\', '/');
        if (Roots.Count == 0)
        {
            _pendingReveal = wanted;
            return;
        }
        IEnumerable<FileTreeNodeViewModel> level = Roots;
        while (level.FirstOrDefault(n => wanted == n.RelativePath.Replace('\\', '/')
                   || wanted.StartsWith(n.RelativePath.Replace('\\', '/') + "/", StringComparison.Ordinal)) is { } node)
        {
            if (node.IsFile)
            {
                ShowFileDetails(node);
                return;
            }
            node.IsExpanded = true;
            level = node.Children;
        }
    }

    [RelayCommand]
    private void OpenFileRelationships(FileTreeNodeViewModel? node)
    {
        if (node is { IsFile: true }) RelationshipsRequested?.Invoke(node.RelativePath);
    }
}
