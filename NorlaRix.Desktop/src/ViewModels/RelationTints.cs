using System.Collections.Generic;
using Avalonia.Media;
using NorlaRix.Core.Files;
using NorlaRix.Core.Relationships;
using NorlaRix.Desktop.Controls;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// Turns a <see cref="FileAnalysis.Relations"/> set into per-line wash
/// brushes for the editor's relation-tint overlay, so the viewer reads
/// like the rest of the app: an indexed fact says so.
/// </summary>
internal static class RelationTints
{
    // A line that *defines* the relation (`import x`, a render root, a
    // `wire` attribute, a view binding) outranks one that merely
    // *references* it, because it is the line the eye should land on.
    private static readonly HashSet<string> LineDefining = new(System.StringComparer.Ordinal)
    {
        "imports",
        "renders",
        "wires",
        "view",
    };

    /// <summary>
    /// Lower is more important. A line is washed once, in the colour of
    /// its most important edge.
    /// </summary>
    private static int Rank(RelationSite site)
    {
        // Via is checked before Kind. A line-defining site ranks 0 whatever its kind.
        if (LineDefining.Contains(site.Via))
        {
            return 0;
        }

        // Kinds not listed rank 5, below every named kind.
        return site.Kind switch
        {
            RelationKind.Calls => 1,
            RelationKind.UsesType => 2,
            RelationKind.Contains => 3,
            RelationKind.Touches => 4,
            _ => 5,
        };
    }

    /// <summary>
    /// One brush per line of the document starting at
    /// <paramref name="startLine"/> (1-based), or empty when there is
    /// nothing to wash.
    /// </summary>
    public static IReadOnlyList<IBrush?> Build(IReadOnlyList<RelationSite>? sites, int startLine, int lineCount)
    {
        // An empty result means no overlay at all, rather than an array of nulls.
        if (sites is null || sites.Count == 0 || lineCount <= 0)
        {
            return System.Array.Empty<IBrush?>();
        }

        var best = new Dictionary<int, (int Rank, RelationKind Kind)>();
        foreach (var site in sites)
        {
            var i = site.Line - startLine;
            if (i < 0 || i >= lineCount)
            {
                continue;
            }

            var rank = Rank(site);
            // The strict "<" keeps the first site seen on a tie, so input order decides equal
            // ranks.
            if (!best.TryGetValue(i, out var existing) || rank < existing.Rank)
            {
                best[i] = (rank, site.Kind);
            }
        }

        // If every site fell outside the window, the result is the same as having no sites.
        if (best.Count == 0)
        {
            return System.Array.Empty<IBrush?>();
        }

        // The array always has lineCount slots. Lines with no site stay null and are not washed.
        var tints = new IBrush?[lineCount];
        foreach (var (line, pick) in best)
        {
            // The colour comes from the winning site's Kind, even when it won through Via.
            tints[line] = EdgePalette.Wash(pick.Kind);
        }

        return tints;
    }
}
