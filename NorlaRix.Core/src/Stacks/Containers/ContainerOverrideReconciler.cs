namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Checks stored container overrides against what is on disk and what detection found,
/// and applies the surviving overrides to a detected set.
/// </summary>
/// <remarks>
/// An override can name a root that is gone, or a container that detection did not report
/// on this run. Such an override is dropped and reported rather than failing the run.
/// </remarks>
public static class ContainerOverrideReconciler
{
    public static OverrideReconcileResult Reconcile(
        ContainerOverrides stored,
        ContainerSet detected,
        string repositoryRoot)
    {
        // Only containers in Real count as detected. An override naming anything else is dropped.
        var detectedKeys = detected.Real
            .Select(c => c.Key)
            .ToHashSet(StringComparer.Ordinal);

        var droppedOverrides = new List<string>();
        var noLongerSeparated = new List<string>();
        var missingRoots = new List<string>();
        var merges = new List<ContainerMerge>();

        foreach (var merge in stored.Merges)
        {
            var survivors = new List<string>();
            foreach (var member in merge.Members)
            {
                // The member's directory no longer exists on disk.
                if (!DirectoryExists(repositoryRoot, member))
                {
                    missingRoots.Add(member);
                }
                else if (!detectedKeys.Contains(member))
                {
                    // The directory exists, but detection did not report it on this run.
                    droppedOverrides.Add(member);
                }
                else
                {
                    survivors.Add(member);
                }
            }

            if (survivors.Count >= 2)
            {
                // The stored target is kept if it survived. Otherwise the ordinal-smallest
                // survivor becomes the target: with target "a" and survivors "c" and "b", the
                // result merges into "b".
                var into = survivors.Contains(merge.MergedInto, StringComparer.Ordinal)
                    ? merge.MergedInto
                    : survivors.OrderBy(m => m, StringComparer.Ordinal).First();
                merges.Add(new ContainerMerge(into, survivors));
            }
            else if (survivors.Count == 1)
            {
                // Only one member remains, so there is nothing left to merge.
                noLongerSeparated.Add(merge.MergedInto);
            }
        }

        var separated = new List<string>();
        foreach (var key in stored.Separated)
        {
            if (!DirectoryExists(repositoryRoot, key))
            {
                missingRoots.Add(key);
            }
            else if (!detectedKeys.Contains(key))
            {
                droppedOverrides.Add(key);
            }
            else
            {
                separated.Add(key);
            }
        }

        // Only Merges and Separated are replaced. Every other field of the stored overrides
        // carries over unchanged.
        return new OverrideReconcileResult(
            stored with { Merges = merges, Separated = separated },
            missingRoots,
            droppedOverrides,
            noLongerSeparated);
    }

    /// <summary>
    /// Applies the user's merges to a detected set.
    /// </summary>
    /// <remarks>
    /// The members of each merge are replaced by one container under the merge's target key,
    /// and the file map is rewritten so that their files point at that key.
    /// </remarks>
    public static ContainerSet Apply(ContainerSet detected, ContainerOverrides live)
    {
        if (live.IsEmpty)
        {
            return detected;
        }

        var byKey = detected.Containers.ToDictionary(c => c.Key, StringComparer.Ordinal);
        var rewrites = new Dictionary<string, string>(StringComparer.Ordinal);
        var absorbed = new HashSet<string>(StringComparer.Ordinal);
        var merged = new List<Container>();

        foreach (var merge in live.Merges)
        {
            // A merge whose target container is not there, or that has fewer than two
            // present members, is skipped: folding into an absent key would lose facts.
            var members = merge.Members
                .Where(m => byKey.ContainsKey(m) && !absorbed.Contains(m))
                .Select(m => byKey[m])
                .ToList();

            if (members.Count < 2 || !byKey.TryGetValue(merge.MergedInto, out var survivor))
            {
                continue;
            }

            foreach (var member in members)
            {
                absorbed.Add(member.Key);
                rewrites[member.Key] = merge.MergedInto;
            }

            merged.Add(survivor with
            {
                Evidence = ContainerEvidence.UserDefined,
                Reason = "grouped by you",
                FileCount = members.Sum(m => m.FileCount),
                Folded = members
                    .Where(m => m.Key != survivor.Key).Select(m => m.Key)
                    .Concat(members.SelectMany(m => m.Folded))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(k => k, StringComparer.Ordinal)
                    .ToList(),
                Languages = members.SelectMany(m => m.Languages).Distinct(StringComparer.Ordinal)
                    .OrderBy(l => l, StringComparer.Ordinal).ToList(),
                Manifests = members.SelectMany(m => m.Manifests).Distinct(StringComparer.Ordinal).ToList()
            });
        }

        if (merged.Count == 0)
        {
            return detected;
        }

        // Absorbed containers are removed before the merged ones are added, and the result is
        // ordered by key so output order is stable.
        var containers = detected.Containers
            .Where(c => !absorbed.Contains(c.Key))
            .Concat(merged)
            .OrderBy(c => c.Key, StringComparer.Ordinal)
            .ToList();

        return detected with
        {
            Containers = containers,
            Map = detected.Map.Rewrite(rewrites)
        };
    }

    private static bool DirectoryExists(string repositoryRoot, string relativeKey)
    {
        try
        {
            // Keys use forward slashes. They are turned into the platform separator before being
            // combined with the root.
            var native = relativeKey.Replace('/', Path.DirectorySeparatorChar);
            return Directory.Exists(Path.Combine(repositoryRoot, native));
        }
        catch
        {
            // Any exception from the path or directory check counts as a missing directory.
            return false;
        }
    }
}
