using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NorlaRix.Core.Files;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// One directory or file row for the Project tree.
/// </summary>
public sealed partial class FileTreeNodeViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    // Expansion state from before filtering started, restored when the filter clears.
    private bool? _preFilterExpanded;

    public FileTreeNodeViewModel(FileTreeNode node, int depth = 0)
    {
        Node = node;
        Name = node.Name;
        IsDirectory = node.IsDirectory;
        RelativePath = node.RelativePath;
        // Secondary description only — never a substitute for the folder/file icon.
        Detail = node.IsDirectory
            ? $"{node.FileCount} file{(node.FileCount == 1 ? "" : "s")} · {node.SymbolCount} sym"
            : $"{node.SymbolCount} sym";

        Children = new ObservableCollection<FileTreeNodeViewModel>(
            node.Children.Select(c => new FileTreeNodeViewModel(c, depth + 1)));
        // A separate copy, so filtering edits only this list and never Children.
        VisibleChildren = new ObservableCollection<FileTreeNodeViewModel>(Children);
        // Expand only the root level so power users don't drown in nodes.
        _isExpanded = node.IsDirectory && depth < 1;

        // Compute the colour once.
        var (_, color) = FileIconCatalog.For(Name, IsDirectory, _isExpanded);
        IconBrush = new Avalonia.Media.SolidColorBrush(color);
    }

    public FileTreeNode Node { get; }
    public string Name { get; }
    public bool IsDirectory { get; }
    public bool IsFile => !IsDirectory;
    public string RelativePath { get; }

    /// <summary>VS Code-style file-type glyph (FileIconCatalog). Composed with the name — never sole chrome.</summary>
    public string Icon => FileIconCatalog.For(Name, IsDirectory, IsExpanded).Icon;

    /// <summary>File-type colour, set once at construction.</summary>
    public Avalonia.Media.IBrush IconBrush { get; }

    /// <summary>Compact counts shown as secondary context — never sole chrome.</summary>
    public string Detail { get; }

    /// <summary>The complete directory/file topology under this node — source of truth for expansion and filtering.</summary>
    public ObservableCollection<FileTreeNodeViewModel> Children { get; }

    /// <summary>The filtered working set rendered by the Project tree.</summary>
    public ObservableCollection<FileTreeNodeViewModel> VisibleChildren { get; }

    /// <summary>
    /// Icon depends on IsExpanded, so a folder's glyph switches between open and closed.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(Icon));

    /// <summary>
    /// Filters the working set to rows whose path or name contains <paramref name="query"/>
    /// (case-insensitive), keeping the ancestors of the rows it keeps and everything under
    /// a matching directory. Expansion state is a visual filter, not a data mutation:
    /// <see cref="Children"/> and <see cref="Node"/> are untouched, and every row is
    /// restored on a blank query. Returns whether this node is part of the matching working set.
    /// </summary>
    public bool ApplyFilter(string query)
    {
        // Only the empty string restores every row.
        if (query.Length == 0)
        {
            Restore();
            return true;
        }

        // Captured only on the first filtered pass, so refining the query never overwrites the
        // user's state with filter-forced expansion.
        _preFilterExpanded ??= IsExpanded;
        var matches = Matches(query);
        if (!IsDirectory)
            return matches;

        if (matches)
        {
            // Under a matching folder the whole subtree shows, so descendants drop any earlier
            // filter state.
            foreach (var child in Children)
                child.Restore();
            Sync(Children);
            return true;
        }

        // ToList runs ApplyFilter on every child, even after a match, so each descendant updates
        // its own visible set and expansion.
        var kept = Children.Where(c => c.ApplyFilter(query)).ToList();
        Sync(kept);
        // A folder with kept descendants is opened to reveal them; one with none is collapsed.
        IsExpanded = kept.Count > 0;
        return kept.Count > 0;
    }

    private bool Matches(string query) =>
        RelativePath.Contains(query, StringComparison.OrdinalIgnoreCase)
        || Name.Contains(query, StringComparison.OrdinalIgnoreCase);

    private void Restore()
    {
        foreach (var child in Children)
            child.Restore();
        Sync(Children);

        // Only nodes that were filtered have saved state; others keep their current expansion.
        if (_preFilterExpanded is { } expanded)
        {
            IsExpanded = expanded;
            _preFilterExpanded = null;
        }
    }

    private void Sync(IReadOnlyList<FileTreeNodeViewModel> kept)
    {
        // Skips rebuilding an unchanged list, so the view gets no Clear and re-add events on each
        // keystroke.
        if (VisibleChildren.Count == kept.Count && VisibleChildren.SequenceEqual(kept))
            return;

        VisibleChildren.Clear();
        foreach (var node in kept)
            VisibleChildren.Add(node);
    }

    /// <summary>
    /// This node if it is a file, otherwise every visible file under it.
    /// Folders respect the current filter, matching what the rendered tree can show.
    /// </summary>
    public IEnumerable<FileTreeNodeViewModel> VisibleFiles()
    {
        if (!IsDirectory)
        {
            yield return this;
            yield break;
        }

        // Walks VisibleChildren rather than IsExpanded, so files under collapsed folders still
        // count.
        foreach (var child in VisibleChildren)
            foreach (var file in child.VisibleFiles())
                yield return file;
    }
}
