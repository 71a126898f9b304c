namespace NorlaRix.Core.Semantic;

using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

/// <summary>
/// The attributed seed set: each vocabulary name with the files that declare it. Routes
/// carry their handler file, or else their source file; page routes carry their component
/// file or the route table that declares them; entities carry their source file; screens
/// carry the files whose name matches.
/// </summary>
public static class FeatureSeedTable
{
    public static IReadOnlyList<FeatureSeed> From(StackReport stack, DomainVocabulary vocabulary, RoleMap? roles = null)
    {
        // An empty stack yields no seeds even when the vocabulary has names.
        if (stack is null || stack.IsEmpty) return Array.Empty<FeatureSeed>();

        // Add emits exactly one seed per vocabulary name, matched or not, so this capacity is
        // exact.
        var seeds = new List<FeatureSeed>(
            vocabulary.Routes.Count + vocabulary.ConsumedRoutes.Count + vocabulary.Pages.Count +
            vocabulary.Entities.Count + vocabulary.Screens.Count);

        // A handler file is preferred over the source file. Keys are trimmed, and lookup is
        // ordinal, so vocabulary names must match the trimmed text exactly.
        var routeFiles = Index(stack.Endpoints, e => e.Route, e => e.HandlerFile ?? e.SourceFile);
        var consumedFiles = Index(stack.ConsumedEndpoints, e => e.Route, e => e.HandlerFile ?? e.SourceFile);
        var pageFiles = Index(stack.PageRoutes, p => p.Path, PageFile(stack.PageRoutes));
        var entityFiles = Index(stack.Entities, e => e.Name, e => e.SourceFile);

        // This call order fixes the seed order. The prefixes keep a name shared by two kinds as
        // two distinct ids.
        Add(seeds, vocabulary.Routes, FeatureSeedKind.Route, "route:", routeFiles);
        Add(seeds, vocabulary.ConsumedRoutes, FeatureSeedKind.ConsumedRoute, "consumed:", consumedFiles);
        Add(seeds, vocabulary.Pages, FeatureSeedKind.Page, "page:", pageFiles);
        Add(seeds, vocabulary.Entities, FeatureSeedKind.Entity, "entity:", entityFiles);
        Add(seeds, vocabulary.Screens, FeatureSeedKind.Screen, "screen:", ScreenFiles(roles));

        return seeds;
    }

    /// <summary>
    /// The file a page route's seed names. A component file wins where one is known, unless
    /// it is itself a route table's file, in which case nothing is named; without a component,
    /// a route from a route table names the file that declares it.
    /// </summary>
    static Func<PageRoute, string?> PageFile(IReadOnlyList<PageRoute> pages)
    {
        var tables = pages.Where(p => p.Origin == PageRouteOrigin.RouteTable && !string.IsNullOrEmpty(p.SourceFile))
            .Select(p => FeatureMap.Norm(p.SourceFile!)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return page =>
        {
            // A component that is itself a route table's file names nothing. The page name still
            // gets an entry, just with no file.
            if (!string.IsNullOrEmpty(page.ComponentFile))
                return tables.Contains(FeatureMap.Norm(page.ComponentFile!)) ? null : page.ComponentFile;
            return page.Origin == PageRouteOrigin.RouteTable ? page.SourceFile : null;
        };
    }

    /// <summary>Files keyed by their name up to the first dot, for matching screen names.</summary>
    static Dictionary<string, List<string>> ScreenFiles(RoleMap? roles)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (roles is null) return index;

        foreach (var (file, role) in roles.Entries)
        {
            // "src/OrderScreen.xaml.cs" keys as "OrderScreen". A dotfile such as ".env" yields an
            // empty key and is skipped.
            var type = System.IO.Path.GetFileName(file)?.Split('.')[0];
            if (!string.IsNullOrEmpty(type)) Append(index, type!, file);
        }

        return index;
    }

    static Dictionary<string, List<string>> Index<T>(IEnumerable<T> facts,
        Func<T, string?> name, Func<T, string?> file)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            var key = name(fact)?.Trim();
            if (!string.IsNullOrEmpty(key)) Append(index, key!, file(fact));
        }

        return index;
    }

    static void Append(Dictionary<string, List<string>> index, string key, string? file)
    {
        // The entry is created before the file check, so a name seen without a file maps to an
        // empty list.
        if (!index.TryGetValue(key, out var files)) index[key] = files = new List<string>();
        if (string.IsNullOrEmpty(file)) return;

        var norm = FeatureMap.Norm(file!);
        // Duplicates are dropped case-insensitively, and the first spelling seen is kept.
        if (!files.Contains(norm, StringComparer.OrdinalIgnoreCase)) files.Add(norm);
    }

    static void Add(List<FeatureSeed> seeds, IReadOnlyList<string> names, FeatureSeedKind kind,
        string prefix, Dictionary<string, List<string>> files)
    {
        foreach (var name in names)
        {
            // A name absent from the index gets a fresh empty list, so its seed is not attributed.
            var sources = files.TryGetValue(name, out var f) ? f : new List<string>();
            seeds.Add(new FeatureSeed(prefix + name, kind, name, sources));
        }
    }
}
