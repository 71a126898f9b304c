/*
 * Marks where code touches infrastructure by scanning every stored reference and matching its
 * target name against the catalog looked up for that reference's file. A match is noted in the
 * site collector as a Touches site aimed at a synthetic infra node. No dependency edge is recorded
 * here.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Files.Dependencies;

/// <summary>
/// Walks stored references for their <b>line</b> and marks the edge to a synthetic
/// <c>infra:*</c> node. Edge construction stays in <see cref="FileDependencyGraph"/>.
/// </summary>
internal static class InfraSiteScanner
{
    public static void Collect(ISymbolStore store, RelationSiteCollector sites, string? only = null)
    {
        // When a single file is asked for, only its reference rows record a site.
        var anchor = only is null ? null : PathPolicy.JoinKey(only);
        foreach (var r in store.AllReferences())
        {
            // Both sides are in JoinKey form, so an ordinal compare matches a differently written
            // path to the same file.
            if (anchor is { } && !string.Equals(PathPolicy.JoinKey(r.FilePath), anchor, StringComparison.Ordinal))
            {
                continue;
            }

            var (to, via) = BoundaryFor(r.TargetName, r.FilePath);
            if (to is not null)
            {
                // The reference's own file is both the source and the site file, so the collector
                // reads the site as outgoing.
                sites.Note(r.FilePath, to, RelationKind.Touches, via!, r.FilePath, r.Line);
            }
        }
    }

    private static (string? To, string? Via) BoundaryFor(string target, string filePath)
    {
        var seams = InfraCatalog.For(filePath);
        // The first matching list wins in this order, so a type listed under both database and
        // cache is tagged database.
        if (seams.DbTypes.Contains(target))
        {
            return ("infra:database", "queries");
        }

        if (seams.ExternalApiTypes.Contains(target))
        {
            return ("infra:externalapi", "calls");
        }

        if (seams.QueueTypes.Contains(target))
        {
            return ("infra:queue", "publishes");
        }

        if (seams.CacheTypes.Contains(target))
        {
            return ("infra:cache", "caches");
        }

        if (seams.StorageTypes.Contains(target))
        {
            return ("infra:storage", "stores");
        }

        if (seams.AuthTypes.Contains(target))
        {
            return ("infra:auth", "authenticates");
        }

        if (seams.JobTypes.Contains(target))
        {
            return ("infra:jobs", "schedules");
        }

        // A name in no list yields no site.
        return (null, null);
    }
}
