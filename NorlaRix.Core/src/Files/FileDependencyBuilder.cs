using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Files.Dependencies;
using NorlaRix.Core.Files.Dependencies.Resolution;
using NorlaRix.Core.Indexing.Shared;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Files;

/// <summary>
/// The file → file dependency graph of an indexed project: declared base types, resolved calls,
/// in-body type mentions and imports (module specifiers, fully-qualified names, module names),
/// each collapsed to the two files it joins and folded by <see cref="DependencyAccumulator"/>,
/// with the <see cref="CrossAppGuard"/> withholding edges between separately deployed apps.
/// </summary>
public static class FileDependencyBuilder
{
    /// <summary>The dependencies between the project's files, or between the files in <paramref name="scope"/>.</summary>
    public static List<FileDependency> Build(ISymbolStore store, CallGraph.CallGraph calls, StackReport? stack,
        IEnumerable<string>? scope = null) =>
        Run(store, calls, stack, scope, null).ToDependencies();

    /// <summary>The dependencies together with the sites that evidence them, infrastructure touches included.</summary>
    public static FileWiring BuildWiring(ISymbolStore store, CallGraph.CallGraph calls, StackReport? stack)
    {
        var sites = new RelationSiteCollector();
        var acc = Run(store, calls, stack, null, sites);
        var dependencies = acc.ToDependencies();
        sites.Prune(acc.DroppedPairs);
        InfraSiteScanner.Collect(store, sites);
        return new FileWiring
        {
            Dependencies = dependencies,
            Sites = sites.Sites(),
            SitesTruncated = sites.Truncated,
            RefusedCrossApp = acc.DroppedPairs.ToList(),
        };
    }

    private static DependencyAccumulator Run(ISymbolStore store, CallGraph.CallGraph calls, StackReport? stack,
        IEnumerable<string>? scope, RelationSiteCollector? sites)
    {
        var files = (scope ?? store.GetFiles().Select(f => f.FilePath)).ToHashSet(StringComparer.Ordinal);
        var acc = new DependencyAccumulator(files, sites, CrossAppGuard.For(stack, files));
        var symbols = store.AllSymbols();
        var index = new SymbolFileIndex(symbols, files);

        foreach (var s in symbols)
        {
            foreach (var b in s.BaseTypes)
                acc.Link(s.FilePath, index.FileOfType(b, s.FilePath)!, RelationKind.InheritsFrom,
                         "inherits " + SymbolFileIndex.SimpleName(b), s.FilePath, s.StartLine);
            foreach (var t in s.UsedTypes)
                acc.Link(s.FilePath, index.FileOfType(t, s.FilePath)!, RelationKind.UsesType,
                         "uses " + SymbolFileIndex.SimpleName(t), s.FilePath, s.StartLine);
        }

        foreach (var e in calls.Edges)
        {
            var to = index.InScope(e.CalleeFilePath) ?? index.FileOf(e.CalleeFullName);
            acc.Link(e.FilePath, to!, RelationKind.Calls, e.TargetName, e.FilePath, e.Line);
        }

        var fileByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in files) fileByKey[PathPolicy.JoinKey(f)] = f;
        var fqcnIndex = FqcnResolver.Index(files);
        var modules = ModuleIndex.Build(files, stack);
        foreach (var r in store.AllReferences())
        {
            var target = r.TargetName;
            if (target.StartsWith(SyntheticRefs.Module, StringComparison.Ordinal))
            {
                var spec = target[SyntheticRefs.Module.Length..];
                acc.Link(r.FilePath, ModuleSpecifierResolver.Resolve(spec, r.FilePath, fileByKey)!, RelationKind.UsesType,
                         DependencyAccumulator.ImportsVia, r.FilePath, r.Line);
            }
            else if (target.StartsWith(SyntheticRefs.Fqcn, StringComparison.Ordinal))
            {
                var fqcn = target[SyntheticRefs.Fqcn.Length..];
                acc.Link(r.FilePath, FqcnResolver.Resolve(fqcn, fqcnIndex)!, RelationKind.UsesType,
                         "uses " + SymbolFileIndex.SimpleName(fqcn.Replace('\\', '.')), r.FilePath, r.Line);
            }
            else if (!target.StartsWith('@'))
            {
                // A plain name lands on the type that declares it, else on the module (file stem
                // or component alias) of that name.
                var to = index.FileOfType(target, r.FilePath)
                    ?? (modules.TryGetValue(target, out var candidates) ? FileProximity.Nearest(candidates, r.FilePath) : null);
                acc.Link(r.FilePath, to!, RelationKind.UsesType, "uses " + target, r.FilePath, r.Line);
            }
        }
        return acc;
    }
}
