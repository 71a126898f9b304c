using NorlaRix.Core.Files.Paths;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.Files.Tree;

/// <summary>
/// <see cref="IndexedFile"/> list to a nested folder tree.
///
/// The root is the deepest folder shared by every file, so rows don't repeat that ancestry.
/// </summary>
internal static class FileTreeBuilder
{
    /// <summary>Builds the full file system tree from the indexed file set.</summary>
    public static ProjectFileTree Build(IReadOnlyList<IndexedFile> files, RoleMap? roles = null)
    {
        // No files means no common folder, so the tree has an empty root and zero counts rather
        // than a root computed from nothing.
        if (files.Count == 0)
        {
            return new ProjectFileTree { Root = string.Empty, Children = [] };
        }

        RoleMap roleMap = roles ?? RoleMap.Empty;

        // CommonDir never includes the last segment, so a single file at a/b/c.cs gives root a/b
        // and the file still appears as c.cs.
        string root = FilePaths.CommonDir([.. files.Select(f => FilePaths.Norm(f.FilePath))]);
        DirBuilder top = new(string.Empty, string.Empty);
        foreach (IndexedFile file in files)
        {
            string[] segments = FilePaths.Relative(FilePaths.Norm(file.FilePath), root)
                .Split('/', StringSplitOptions.RemoveEmptyEntries);

            DirBuilder dir = top;
            // Every segment except the last is a folder; a file directly under the root loops zero
            // times and lands in top.
            for (int i = 0; i < segments.Length - 1; i++)
            {
                dir = dir.SubDir(segments[i]);
            }

            // A path that splits into no segments falls back to the whole normalized path as the
            // name, so the file is never dropped.
            dir.AddFile(segments.Length > 0 ? segments[^1] : FilePaths.Norm(file.FilePath), file);
        }

        return new ProjectFileTree
        {
            Root = root,
            Children = top.BuildChildren(roleMap),
            FileCount = files.Count,
            SymbolCount = files.Sum(f => f.SymbolCount),
        };
    }

    /// <summary>
    /// Cuts the tree at <paramref name="depth"/> and optionally re-roots it under a
    /// relative path. Cut folders keep a count of what was pushed off instead of
    /// disappearing, so the agent never gets an empty-looking folder.
    /// </summary>
    public static ProjectFileTree Slice(ProjectFileTree tree, int depth, string? subtree)
    {
        IReadOnlyList<FileTreeNode> children = tree.Children;
        string root = tree.Root;

        if (!string.IsNullOrWhiteSpace(subtree))
        {
            // Leading and trailing slashes are trimmed because folder RelativePath values never
            // carry them; "/src/" then matches "src".
            FileTreeNode? target = Find(tree.Children, FilePaths.Norm(subtree).Trim('/'));
            if (target is null)
            {
                // An unknown subtree gives an empty listing that keeps the original root and
                // totals, not an error.
                return tree with { Children = [], FoldersBelowDepth = 0 };
            }
            children = target.Children;
            // The target's RelativePath is relative to the old root, so it is appended; with an
            // empty root it stands alone.
            root = root.Length == 0 ? target.RelativePath : $"{root}/{target.RelativePath}";
        }

        int dropped = 0;
        // Depth is clamped to at least 1, so zero or negative still shows the top level instead of
        // an empty tree.
        IReadOnlyList<FileTreeNode> cut = Cut(children, Math.Max(1, depth), ref dropped);
        return tree with { Root = root, Children = cut, FoldersBelowDepth = dropped };
    }

    /// <summary>
    /// Walks to a relative folder path. Matches whole segments rather than using
    /// <c>StartsWith</c>, which would treat <c>Models</c> as a prefix of
    /// <c>Models2</c>. Does not descend into files: a path naming a file should
    /// not be treated as a folder to slice.
    /// </summary>
    private static FileTreeNode? Find(IReadOnlyList<FileTreeNode> nodes, string relative)
    {
        foreach (FileTreeNode node in nodes.Where(n => n.IsDirectory))
        {
            if (string.Equals(node.RelativePath, relative, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }
            // The trailing "/" keeps descent to whole segments: "Models2/x" does not descend into
            // "Models".
            if (relative.StartsWith(node.RelativePath + "/", StringComparison.OrdinalIgnoreCase))
            {
                FileTreeNode? deeper = Find(node.Children, relative);
                if (deeper is not null)
                {
                    return deeper;
                }
            }
        }
        return null;
    }

    private static IReadOnlyList<FileTreeNode> Cut(
        IReadOnlyList<FileTreeNode> nodes, int depth, ref int dropped)
    {
        if (depth <= 0)
        {
            // Each cut folder counts itself plus every folder beneath it. Example: one cut folder
            // holding two subfolders adds 3. A folder whose cut children are files alone counts
            // itself once, so it never reads as complete with its files left out.
            int folders = nodes.Where(n => n.IsDirectory).Sum(n => CountFolders(n) + 1);
            dropped += folders == 0 && nodes.Count > 0 ? 1 : folders;
            return [];
        }

        List<FileTreeNode> kept = new(nodes.Count);
        foreach (FileTreeNode node in nodes)
        {
            if (!node.IsDirectory)
            {
                kept.Add(node);
                continue;
            }

            // Snapshotting dropped before the recursive call lets this node record only the
            // folders cut beneath it, while the shared total keeps accumulating for the tree-level
            // count.
            int before = dropped;
            IReadOnlyList<FileTreeNode> children = Cut(node.Children, depth - 1, ref dropped);
            // Only Children and FoldersBelowDepth are replaced, so FileCount, SymbolCount and
            // Roles still show the uncut totals.
            kept.Add(node with { Children = children, FoldersBelowDepth = dropped - before });
        }
        return kept;
    }

    private static int CountFolders(FileTreeNode node)
        => node.Children.Where(c => c.IsDirectory).Sum(c => CountFolders(c) + 1);

    /// <summary>
    /// Mutable tree shape owned by the builder. The mutability is contained.
    ///
    /// Building a deep tree means inserting at arbitrary
    /// depth and then attaching, so the assembly needs dictionaries that the immutable
    /// <see cref="FileTreeNode"/> records would force us to rebuild on every insertion.
    /// Freezing happens once, at the end, in <see cref="BuildChildren"/>.
    /// </summary>
    private sealed class DirBuilder
    {
        /// <summary>
        /// Folder keys are compared ordinally, so "Src" and "src" become separate folders, even
        /// though sorting ignores case.
        /// </summary>
        private readonly Dictionary<string, DirBuilder> _subs = new(StringComparer.Ordinal);
        private readonly List<(string Name, IndexedFile File)> _files = [];

        public DirBuilder(string name, string rel)
        {
            Name = name;
            Rel = rel;
        }

        public string Name { get; }
        public string Rel { get; }

        public DirBuilder SubDir(string name)
        {
            if (!_subs.TryGetValue(name, out DirBuilder? dir))
            {
                // Rel is built from the parent's path here, so every folder's relative path is
                // fixed when it is first seen.
                _subs[name] = dir = new DirBuilder(name, Rel.Length == 0 ? name : $"{Rel}/{name}");
            }
            return dir;
        }

        public void AddFile(string name, IndexedFile file) => _files.Add((name, file));

        /// <summary>
        /// Emits folders first then files, each alphabetical.
        /// </summary>
        public IReadOnlyList<FileTreeNode> BuildChildren(RoleMap roles)
        {
            IEnumerable<FileTreeNode> folders = _subs.Values
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d =>
                {
                    IReadOnlyList<FileTreeNode> children = d.BuildChildren(roles);
                    return new FileTreeNode
                    {
                        Name = d.Name,
                        RelativePath = d.Rel,
                        IsDirectory = true,
                        Children = children,
                        FileCount = children.Sum(k => k.IsDirectory ? k.FileCount : 1),
                        SymbolCount = children.Sum(k => k.SymbolCount),
                        Roles = RollUp(children),
                    };
                });

            IEnumerable<FileTreeNode> filesOut = _files
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new FileTreeNode
                {
                    Name = f.Name,
                    RelativePath = Rel.Length == 0 ? f.Name : $"{Rel}/{f.Name}",
                    IsDirectory = false,
                    Language = f.File.Language,
                    SymbolCount = f.File.SymbolCount,
                    FileCount = 1,
                    Role = roles.ForFile(f.File.FilePath),
                });

            // ToList forces the lazy folder projection, so the whole subtree is built once, here,
            // rather than on each enumeration.
            return folders.Concat(filesOut).ToList();
        }

        private static IReadOnlyDictionary<SymbolRole, int> RollUp(IReadOnlyList<FileTreeNode> kids)
        {
            Dictionary<SymbolRole, int> roles = [];
            foreach (FileTreeNode kid in kids)
            {
                // Folders pass on their totals, while a file adds one to its own role; files with
                // role None are left out, so the map only holds roles that occur.
                if (kid.IsDirectory)
                {
                    foreach ((SymbolRole role, int count) in kid.Roles)
                    {
                        roles[role] = roles.GetValueOrDefault(role) + count;
                    }
                }
                else if (kid.Role != SymbolRole.Plain)
                {
                    roles[kid.Role] = roles.GetValueOrDefault(kid.Role) + 1;
                }
            }
            return roles;
        }
    }
}
