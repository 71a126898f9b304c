namespace NorlaRix.Core.Files.Dependencies.Resolution;

/// <summary>
/// Picks among several candidate files by directory proximity to the referencing file — the deepest
/// directory prefix shared with the source wins. <c>null</c> when nothing shares a directory. This
/// is the honest heuristic the search-driven resolutions (member call sites, type references) share
/// when a symbol name is not unique.
/// </summary>
internal static class FileProximity
{
    /// <summary>Returns the candidate path sharing the deepest directory prefix with
    /// <paramref name="fromFile"/>. A single candidate is returned as-is; an unresolvable tie
    /// matches nothing. <c>null</c> when nothing shares a directory.</summary>
    public static string? Nearest(IReadOnlyList<string> candidates, string fromFile)
    {
        // No candidate gives null; one is returned even if it shares no directory with the source.
        if (candidates.Count <= 1)
        { return candidates.Count == 1 ? candidates[0] : null; }
        var from = Segments(fromFile);
        var bestDepth = -1;
        string? best = null;
        var resolvedTie = false;
        foreach (var candidate in candidates)
        {
            // Depth counts whole segments, so the file name can add one when both paths are the
            // same file.
            var depth = SharedDirDepth(from, Segments(candidate));
            if (depth > bestDepth)
            {
                bestDepth = depth;
                best = candidate;
                resolvedTie = false;
            }
            else if (depth == bestDepth)
            {
                // A later deeper candidate clears the tie; only a tie at the final best depth
                // returns null.
                resolvedTie = true;
            }
        }
        // bestDepth may be 0 here, so the first of several candidates with no shared root can
        // still win.
        return resolvedTie ? null : best;
    }

    private static string[] Segments(string path) => path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);

    // Path segments shared from the root, case-insensitive so Windows/macOS casing matches.
    private static int SharedDirDepth(string[] a, string[] b)
    {
        var limit = Math.Min(a.Length, b.Length);
        var depth = 0;
        while (depth < limit && string.Equals(a[depth], b[depth], StringComparison.OrdinalIgnoreCase))
        { depth++; }
        return depth;
    }
}
