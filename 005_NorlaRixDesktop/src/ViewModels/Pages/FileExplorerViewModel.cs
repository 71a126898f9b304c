using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>The Files tab's Explorer: the project's folder tree, the file picked in it, and that file's details.</summary>
public sealed partial class FileExplorerViewModel(IWorkspaceService workspace) : ExplorerTabViewModel(workspace)
{
    public ObservableCollection<FileTreeNodeViewModel> Roots { get; } = new();

    [ObservableProperty]
    private FileTreeNodeViewModel? _selectedFileNode;

    [ObservableProperty]
    private FileDetails? _selectedDetails;

    /// <summary>A file (relative path) should be shown on the relationship diagram.</summary>
    public event Action<string>? RelationshipsRequested;

    protected override async Task LoadAsync()
    {
        var tree = await Task.Run(Workspace.GetFileTree);
        Roots.Clear();
        foreach (var node in tree.Children) Roots.Add(new FileTreeNodeViewModel(node));
    }

    protected override void Clear()
    {
        Roots.Clear();
        SelectedFileNode = null;
        SelectedDetails = null;
    }

    /// <summary>Shows one file's details beside the tree.</summary>
    public void ShowFileDetails(FileTreeNodeViewModel node)
    {
        SelectedFileNode = node;
        SelectedDetails = node.IsFile && Workspace.CurrentSourcePath is { } root
            ? Workspace.GetFileDetails(Path.Combine(root, node.RelativePath))
            : null;
    }

    /// <summary>Opens the folders down to a file and selects it.</summary>
    public void RevealAndShow(string relativePath)
    {
        var wanted = relativePath.Replace('\\', '/');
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
