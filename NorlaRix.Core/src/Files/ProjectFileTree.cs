using System.Collections.Generic;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Files;

/// <summary>
/// The project's directory tree, with each directory's children attached, and counts
/// across the whole tree.
/// </summary>
/// <param name="Root">The display name of the tree's root.</param>
/// <param name="Children">The root's subdirectories and files. May be empty.</param>
/// <param name="FileCount">Files across the whole tree.</param>
/// <param name="SymbolCount">Symbols across the whole tree.</param>
/// <param name="FoldersBelowDepth">
/// Directories whose children were not built because of the requested depth cap.
/// <c>0</c> means no truncation happened: the tree is complete.
/// </param>
public sealed record ProjectFileTree
{
    /// <summary>
    /// A display name, not a path; the nodes below carry root-relative paths of their own.
    /// </summary>
    public required string Root { get; init; }
    public IReadOnlyList<FileTreeNode> Children { get; init; } = [];
    /// <summary>
    /// These are whole-tree totals, not sums over the top-level Children alone.
    /// </summary>
    public int FileCount { get; init; }
    public int SymbolCount { get; init; }

    /// <summary>
    /// Directories whose <see cref="FileTreeNode.Children"/> were not built because of the
    /// requested depth cap. <c>0</c> means no truncation happened: the tree is complete.
    /// </summary>
    public int FoldersBelowDepth { get; init; }

    /// <summary>
    /// True when the requested depth cap cut the tree off somewhere — exactly when
    /// <see cref="FoldersBelowDepth"/> is above zero.
    /// </summary>
    public bool Truncated => FoldersBelowDepth > 0;
}

/// <summary>
/// A directory or file inside a <see cref="ProjectFileTree"/>. A directory node carries
/// its subtree in <see cref="Children"/>; a file node is a leaf (<see
/// cref="Children"/> stays empty).
/// </summary>
/// <param name="Name">Directory name or file name.</param>
/// <param name="RelativePath">Path relative to the project root.</param>
/// <param name="IsDirectory">Directory (true) or file node (false).</param>
/// <param name="Language">Detected language for a file node.</param>
/// <param name="SymbolCount">Symbols recorded for this node.</param>
/// <param name="FileCount">Files counted for this node.</param>
/// <param name="Roles">The number of symbols per role for this node.</param>
/// <param name="Role">The role of this node.</param>
/// <param name="FoldersBelowDepth">
/// Directories below this node whose children were not built because of the requested
/// depth cap; 0 means nothing below this node was cut off.
/// </param>
/// <param name="Children">
/// This directory's subdirectories and files; empty for a file node.
/// </param>
public sealed record FileTreeNode
{
    public required string Name { get; init; }
    public required string RelativePath { get; init; }
    public required bool IsDirectory { get; init; }
    /// <summary>
    /// No initializer, so a node built without it holds null; readers should not assume a string.
    /// </summary>
    public string Language { get; init; }
    public int SymbolCount { get; init; }
    public int FileCount { get; init; }
    /// <summary>
    /// The initializer gives each new node its own empty dictionary; a copy made with `with` shares
    /// the source's instance.
    /// </summary>
    public IReadOnlyDictionary<SymbolRole, int> Roles { get; init; } =
        new Dictionary<SymbolRole, int>();
    public SymbolRole Role { get; init; }
    /// <summary>
    /// An empty Children on a directory does not by itself mean an empty folder. A directory cut
    /// off by the depth cap also has none, and ancestors report it here. For example, three cut-off
    /// folders below a node give it at least 3.
    /// </summary>
    public int FoldersBelowDepth { get; init; }
    public IReadOnlyList<FileTreeNode> Children { get; init; } = [];
}
