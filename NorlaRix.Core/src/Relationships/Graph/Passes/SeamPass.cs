using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>
/// Infrastructure seam detection — the <see cref="GraphBuildContext"/> carries these nodes/edges now
/// instead of local lists, so the catalog sweeps can run as their own pass before any semantic code is
/// split out.
/// </summary>
internal static class SeamPass
{
    public static void Run(
        GraphBuildContext g,
        ISymbolStore store,
        IReadOnlyList<CodeSymbol> nodeSyms)
    {
        var dir = StackSymbolOverlay.From(g.Stack);

        // What each node symbol declares about itself — base types and annotations from the
        // per-file infrastructure catalog, plus a declared Controller role — links it to its seam.
        foreach (var c in nodeSyms)
        {
            // Symbols that don't map to a node have nowhere to attach a seam edge.
            var nodeId = g.NodeOf(c.FullName);
            if (nodeId is null)
            {
                continue;
            }

            var fi = InfraCatalog.For(c.FilePath);
            var bases = c.BaseTypes.Select(GraphNames.SimpleName).ToHashSet(StringComparer.Ordinal);
            // The Repository annotation counts as a database seam in every language, whether or
            // not the per-file catalog lists it.
            if (bases.Overlaps(fi.DbBases) || c.Annotations.Contains("Repository")
                || c.Annotations.Any(fi.DbAnnotations.Contains)) g.Touch("infra:database", nodeId, "connects");
            if (bases.Overlaps(fi.ApiBases) || c.Annotations.Any(fi.ApiAnnotations.Contains)
                || dir.RoleOf(c, fileNameFallback: false) == SymbolRole.Controller) g.Touch("infra:api", nodeId, "exposes");
            if (bases.Overlaps(fi.UiBases)) g.Touch("infra:ui", nodeId, "renders");
            if (c.Annotations.Any(fi.QueueAnnotations.Contains)) g.Touch("infra:queue", nodeId, "consumes");
            if (c.Annotations.Any(fi.CacheAnnotations.Contains)) g.Touch("infra:cache", nodeId, "caches");
            if (c.Annotations.Any(fi.AuthAnnotations.Contains) || bases.Overlaps(fi.AuthBases)) g.Touch("infra:auth", nodeId, "guards");
            if (c.Annotations.Any(fi.JobAnnotations.Contains) || bases.Overlaps(fi.JobBases)) g.Touch("infra:jobs", nodeId, "schedules");
        }

        // The store's resolved references — attributed to the referencing symbol's node, or, in
        // by-file graphs, to the file's own node. This sees a file-level dependency (an import)
        // even when the symbol's own body never mentions the type.
        foreach (var r in store.AllReferences())
        {
            var fromId = r.FromSymbolFullName is { } k ? g.NodeOf(k) : null;
            // In by-file graphs, a reference with no owning symbol, such as an import, falls back
            // to its file's node, but only if that file is itself a node.
            fromId ??= g.ByFile && g.NodeIds.Contains(r.FilePath) ? r.FilePath : null;
            if (fromId is null)
            {
                continue;
            }

            var cat = InfraCatalog.For(r.FilePath);
            // The checks form an else-if chain, so the first catalog that lists a type wins. For
            // example, a type listed as both a database type and a cache type only produces a
            // "queries" edge.
            if (cat.DbTypes.Contains(r.TargetName)) g.Touch("infra:database", fromId, "queries");
            else if (cat.ExternalApiTypes.Contains(r.TargetName)) g.Touch("infra:externalapi", fromId, "calls");
            else if (cat.QueueTypes.Contains(r.TargetName)) g.Touch("infra:queue", fromId, "publishes");
            else if (cat.CacheTypes.Contains(r.TargetName)) g.Touch("infra:cache", fromId, "caches");
            else if (cat.StorageTypes.Contains(r.TargetName)) g.Touch("infra:storage", fromId, "stores");
            else if (cat.AuthTypes.Contains(r.TargetName)) g.Touch("infra:auth", fromId, "authenticates");
            else if (cat.JobTypes.Contains(r.TargetName)) g.Touch("infra:jobs", fromId, "schedules");
        }

        // The types each symbol uses — same principle as the reference index above, applied
        // per-symbol rather than per-file: this is what can tell a method that opens a provider
        // connection inline apart from a plain service delegating to such a method. This stays a
        // name match against the same per-file catalog as everything else here.
        foreach (var s in g.Symbols.Symbols)
        {
            var nodeId = g.NodeOf(s.FullName);
            if (nodeId is null)
            {
                continue;
            }

            var cat = InfraCatalog.For(s.FilePath);
            // This uses the same first-match order as the reference sweep, with one extra api
            // check at the end. Type names are reduced to their simple name first, so a
            // namespace-qualified use still matches the catalog.
            foreach (var t in s.UsedTypes)
            {
                var name = GraphNames.SimpleName(t);
                if (cat.DbTypes.Contains(name)) g.Touch("infra:database", nodeId, "uses");
                else if (cat.ExternalApiTypes.Contains(name)) g.Touch("infra:externalapi", nodeId, "calls");
                else if (cat.QueueTypes.Contains(name)) g.Touch("infra:queue", nodeId, "publishes");
                else if (cat.CacheTypes.Contains(name)) g.Touch("infra:cache", nodeId, "caches");
                else if (cat.StorageTypes.Contains(name)) g.Touch("infra:storage", nodeId, "stores");
                else if (cat.AuthTypes.Contains(name)) g.Touch("infra:auth", nodeId, "authenticates");
                else if (cat.JobTypes.Contains(name)) g.Touch("infra:jobs", nodeId, "schedules");
                else if (cat.ApiTypes.Contains(name)) g.Touch("infra:api", nodeId, "exposes");
            }
        }
    }
}
