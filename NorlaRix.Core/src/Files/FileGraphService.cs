using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files.Paths;
using NorlaRix.Core.Files.Tree;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Files;

/// <summary>
/// File-level views of an indexed project: <see cref="GetTree"/> returns the project's file tree
/// built by <see cref="FileTreeBuilder"/>, while <see cref="GetFileNeighborhood"/> and
/// <see cref="GetFileRelationships"/> both read the same file -> file dependency graph produced by
/// <see cref="FileDependencyBuilder"/>.
///
/// * <see cref="GetFileNeighborhood"/> answers the Files view's task — step back from a single
///   file and see the *graph*: which files it depends on or other files it is used by.
///
/// * <see cref="GetFileRelationships"/> answers an agent's task — before changing THIS file,
///   list what it connects to as plain data (which files it <c>needs</c>, which <c>use</c> it, and the
///   wiring sites in it).
/// </summary>
public sealed class FileGraphService : IFileGraphService
{
    /// <summary>Per-direction neighbor cap.</summary>
    private const int NeighborCap = 60;

    private readonly ICallGraphService _callGraph;

    public FileGraphService(ICallGraphService callGraph) => _callGraph = callGraph;

    /// <inheritdoc/>
    public ProjectFileTree GetTree(ISymbolStore store, RoleMap? roles = null, int depth = 0,
        string? subtree = null)
    {
        var full = FileTreeBuilder.Build(store.GetFiles(), roles);
        // Slicing happens only when a depth or subtree is asked for. A subtree with depth zero or
        // less is sliced at unlimited depth.
        return depth > 0 || !string.IsNullOrWhiteSpace(subtree)
            ? FileTreeBuilder.Slice(full,
                                    depth <= 0 ? int.MaxValue : depth,
                                    subtree)
            : full;
    }

    /// <inheritdoc/>
    public FileRelationships GetFileRelationships(ISymbolStore store, string filePath,
        StackReport? stack = null, RoleMap? roles = null,
        FileWiring? wiring = null)
    {
        var files = store.GetFiles().Select(f => f.FilePath).ToList();
        // An unresolved path is used as given, so the result still names it but has no links,
        // because all matching below is exact.
        var target = ResolvePath(files, filePath) ?? filePath;
        var root = FilePaths.CommonDir(files.Select(FilePaths.Norm).ToList());

        var w = Wiring(store, stack, wiring);
        var allDeps = w.Dependencies;
        var roleOf = roles ?? RoleMap.Empty;

        // Links are grouped by the other file case-insensitively, while matching against the
        // target is ordinal. Via keeps at most six distinct symbols, and heavier links come first.
        List<FileLink> Group(IEnumerable<FileDependency> matched, System.Func<FileDependency, string> other) =>
            matched.GroupBy(other, System.StringComparer.OrdinalIgnoreCase).Select(g => new FileLink
            {
                File   = FilePaths.Relative(FilePaths.Norm(g.Key), root),
                Weight = g.Sum(e => e.Weight),
                Via    = g.SelectMany(e => e.Via).Distinct(System.StringComparer.Ordinal).Take(6).ToList(),
                Role   = roleOf.ForFile(g.Key),
            }).OrderByDescending(l => l.Weight).ToList();

        // Only sites recorded in the target file are kept. Their paths are rewritten relative to
        // the same root as the links.
        var sites = w.Sites
            .Where(s => Eq(s.File, target))
            .Select(s => s with
            {
                File      = FilePaths.Relative(FilePaths.Norm(s.File), root),
                // "infra:<token>" is the container-registration sentinel, never a real file — don't
                // relativize it (it would mangle it into "../../../infra:…").
                OtherFile = s.OtherFile.StartsWith("infra:", System.StringComparison.Ordinal) ? s.OtherFile : FilePaths.Relative(FilePaths.Norm(s.OtherFile), root),
            })
            .ToList();

        return new FileRelationships
        {
            File         = FilePaths.Relative(FilePaths.Norm(target), root),
            Role         = roleOf.ForFile(target),
            Dependents   = Group(allDeps.Where(e => Eq(e.To, target)),   e => e.From),
            Dependencies = Group(allDeps.Where(e => Eq(e.From, target)), e => e.To),
            Sites        = sites,
            SitesTruncated = w.SitesTruncated,
        };
    }
    /// <summary>
    /// Without precomputed wiring, dependencies come from a fresh call graph and Sites stays empty,
    /// so callers wanting sites must pass wiring.
    /// </summary>
    private FileWiring Wiring(ISymbolStore store, StackReport? stack, FileWiring? wiring) =>
        wiring ?? new FileWiring
        {
            Dependencies = FileDependencyBuilder.Build(store, _callGraph.Build(store), stack),
        };

    /// <inheritdoc/>
    public RelationshipGraph GetFileNeighborhood(ISymbolStore store, string filePath,
        RoleMap? roles = null, StackReport? stack = null, FileWiring? wiring = null)
    {
        // File paths must be unique under ordinal comparison, or ToDictionary throws.
        var info = store.GetFiles().ToDictionary(f => f.FilePath, f => f, System.StringComparer.Ordinal);
        var target = ResolvePath(info.Keys.ToList(), filePath) ?? filePath;
        var root = FilePaths.CommonDir(info.Keys.Select(FilePaths.Norm).ToList());
        var allDeps = Wiring(store, stack, wiring).Dependencies;

        var counts = KindCounts(store);
        var roleOf = roles ?? RoleMap.Empty;
        var nodes = new Dictionary<string, RelNode>(System.StringComparer.Ordinal);
        // Nodes are memoized by raw path, so the first call fixes IsFocus. The focus node is
        // therefore created before any edge.
        RelNode Node(string raw, bool focus)
        {
            if (nodes.TryGetValue(raw, out var existing)) return existing;
            var rel = FilePaths.Relative(FilePaths.Norm(raw), root);
            // A file missing from the index, such as an unresolved target, gets a symbol count of
            // zero.
            info.TryGetValue(raw, out var f);
            var node = new RelNode
            {
                Id = raw,
                Name = FilePaths.LeafName(rel),
                Kind = "File",
                File = raw,
                IsFocus = focus,
                Detail = FileDetailLine(counts.GetValueOrDefault(raw), f?.SymbolCount ?? 0),
                Signature = rel,
                Role = roleOf.ForFile(raw),
            };
            nodes[raw] = node;
            return node;
        }

        var focusNode = Node(target, focus: true);
        var rel = new List<RelEdge>();
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        void AddDep(FileDependency d)
        {
            // Self-dependencies would draw a loop on the focus node.
            if (Eq(d.From, d.To)) return;
            // Only the first edge per source, target and kind is kept. Since each pass is sorted
            // by weight, that is the heaviest one.
            if (!seen.Add(d.From + d.To + d.Kind)) return;
            Node(d.From, false); Node(d.To, false);
            rel.Add(new RelEdge
            {
                SourceId = d.From, TargetId = d.To, Kind = d.Kind,
                Label = d.Kind switch
                {
                    RelationKind.InheritsFrom => "is-a",
                    RelationKind.UsesType => "uses",
                    _ => "needs",
                },
            });
        }
        // Dependents are added before dependencies. Each direction takes its 60 heaviest, so the
        // graph holds at most 120 edges.
        foreach (var d in allDeps.Where(e => Eq(e.To, target)).OrderByDescending(e => e.Weight).Take(NeighborCap)) AddDep(d);
        foreach (var d in allDeps.Where(e => Eq(e.From, target)).OrderByDescending(e => e.Weight).Take(NeighborCap)) AddDep(d);

        return FocusLayering.Apply(new RelationshipGraph { Focus = focusNode, Nodes = nodes.Values.ToList(), Edges = rel });
    }

    /// <summary>Type or module symbols → class count; callable symbols → function count. One pass over the store.</summary>
    private static Dictionary<string, (int Classes, int Functions)> KindCounts(ISymbolStore store)
    {
        var counts = new Dictionary<string, (int Classes, int Functions)>(System.StringComparer.Ordinal);
        foreach (var s in store.AllSymbols())
        {
            // A missing file starts at (0, 0). The tuple is a copy, so it must be written back
            // below.
            counts.TryGetValue(s.FilePath, out var c);
            if (SymbolKindRules.IsTypeOrModule(s.Kind)) c.Classes++;
            else if (SymbolKindRules.IsCallable(s.Kind)) c.Functions++;
            counts[s.FilePath] = c;
        }
        return counts;
    }

    /// <summary>"2 classes · 3 fn" from a file's symbol kinds; falls back to a plain symbol count when none are class/function-typed but the file has some; empty when it has none.</summary>
    private static string FileDetailLine((int Classes, int Functions) c, int symbolCount)
    {
        // (0, 0) with 1 symbol gives "1 symbol". (2, 3) gives "2 classes · 3 fn". (1, 0) gives "1
        // class".
        if (c.Classes == 0 && c.Functions == 0)
            return symbolCount != 0 ? $"{symbolCount} symbol{(symbolCount == 1 ? "" : "s")}" : string.Empty;
        var parts = new List<string>(2);
        if (c.Classes > 0) parts.Add($"{c.Classes} class{(c.Classes == 1 ? "" : "es")}");
        if (c.Functions > 0) parts.Add($"{c.Functions} fn");
        return string.Join(" · ", parts);
    }

    /// <summary>Resolve a user-supplied (possibly relative or partial) path to an indexed file's stored path.</summary>
    public static string? ResolvePath(IReadOnlyList<string> files, string input) =>
        FilePaths.ResolvePath(files, input);

    /// <summary>
    /// This is ordinal and case-sensitive, unlike the case-insensitive grouping of links.
    /// </summary>
    private static bool Eq(string a, string b) => string.Equals(a, b, System.StringComparison.Ordinal);
}
