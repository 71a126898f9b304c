using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// What overrides remain after checking them against the projects the user
/// just enumerated from disk.
/// </summary>
/// <param name="Applied">Overrides that remain after reconciling.</param>
/// <param name="Missing">
/// Grouped with a project path no longer under the root that was enumerated.
/// </param>
/// <param name="NoLongerApps">
/// Grouped with a project that no longer reads as an app.
/// </param>
/// <param name="Collapsed">
/// Groups that had fewer than two live apps.
/// </param>
public sealed record OverrideReconcileResult(
    ContainerOverrides Applied,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> NoLongerApps,
    IReadOnlyList<string> Collapsed)
{
    /// <summary>True when anything was dropped, and so worth reporting.</summary>
    public bool ChangedAnything => Missing.Count + NoLongerApps.Count + Collapsed.Count > 0;

    /// <summary>
    /// One sentence describing what was dropped. Returns <c>null</c> when
    /// nothing changed, so callers can append it unconditionally.
    /// </summary>
    public string? Note()
    {
        if (!ChangedAnything)
        {
            return null;
        }

        // Capacity matches the three possible clauses.
        var parts = new List<string>(3);
        if (Missing.Count > 0)
        {
            parts.Add($"{Join(Missing)} no longer on disk");
        }

        if (NoLongerApps.Count > 0)
        {
            parts.Add($"{Join(NoLongerApps)} no longer detected as an app");
        }

        if (Collapsed.Count > 0)
        {
            parts.Add($"{Join(Collapsed)} left with only one app");
        }

        // Each non-empty list becomes one clause, joined by semicolons, such as "x no longer on
        // disk; y, z left with only one app".
        return $"A grouping was dropped: {string.Join("; ", parts)}.";
    }

    private static string Join(IReadOnlyList<string> items)
    {
        const int shown = 3;
        // Lists of up to three names are shown whole; longer ones show the first three and a
        // count, so five items read "a, b, c and 2 more".
        return items.Count > shown
            ? $"{string.Join(", ", items.Take(shown))} and {items.Count - shown} more"
            : string.Join(", ", items);
    }
}
