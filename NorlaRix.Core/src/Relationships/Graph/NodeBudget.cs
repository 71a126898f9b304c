namespace NorlaRix.Core.Relationships.Graph;

/// <summary>
/// The one place the graph's node budget is decided. A single global ranking fills the cap with
/// whichever application happens to be biggest, so the other applications would not be shown.
/// </summary>
internal static class NodeBudget
{
    /// <summary>The most any one application may take as its floor.</summary>
    private const int MaxFloor = 60;

    /// <summary>The part of the cap kept for the global ranking so that a diagram is not only
    /// floors.</summary>
    private const int GlobalReserve = 120;

    /// <summary>
    /// Choose the kept nodes: each application's own highest entry points first up to a floor,
    /// then the rest of the weighted ranking into whatever the cap has left over. With only one
    /// application this is exactly the old ranking, enough floor or not - a layout of one is no
    /// different from no layout at all. <paramref name="appKeys"/> empty means no per-node
    /// application is known and the plain ranking applies.
    /// </summary>
    public static List<T> Select<T>(List<T> kept, int cap, Func<T, int> rank, Func<T, string?> appOf,
        IReadOnlyList<string> appKeys)
    {
        if (kept.Count <= cap) return kept;
        var ranked = kept.OrderByDescending(rank).ToList();
        // The order is stable, so nodes with equal rank keep their input order when cut at the
        // cap.
        if (appKeys.Count < 2) return ranked.Take(cap).ToList();

        // A bare floor-for-each-app is wrong: at 50 applications a floor of ten burns
        // the *whole cap* before the weighted pass, leaving nothing but entry points and the
        // diagram describes these entry points as what the system is. Reserve part of the cap
        // for the global ranking first and give each app a floor of what is left.
        int floor = Math.Min(MaxFloor, Math.Max(0, cap - GlobalReserve) / appKeys.Count);
        var chosen = new HashSet<int>();
        if (floor > 0)
        {
            foreach (var app in appKeys)
                for (int i = 0, taken = 0; i < ranked.Count && taken < floor; i++)
                {
                    // Each app takes its own top-ranked nodes; an app with fewer nodes than the
                    // floor leaves its unused share to the global pass.
                    if (chosen.Contains(i) || !string.Equals(appOf(ranked[i]), app, StringComparison.Ordinal)) continue;
                    chosen.Add(i);
                    taken++;
                }
        }

        // Indices already chosen by a floor are not counted twice, since the set ignores
        // duplicates, and filling stops at exactly cap.
        for (int i = 0; i < ranked.Count && chosen.Count < cap; i++) chosen.Add(i);
        // The result keeps rank order rather than grouping by application.
        return ranked.Where((_, i) => chosen.Contains(i)).ToList();
    }
}
