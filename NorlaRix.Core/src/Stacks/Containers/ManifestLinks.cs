using NorlaRix.Core.Common;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>Resolves each manifest's declared dependencies to the repo folder that provides them —
/// the edge walk that makes "run app-a" start app-a's own workspace siblings too.</summary>
internal static class ManifestLinks
{
    /// <summary>
    /// Each fact with at least one referenced name comes back as a copy whose ReferencedRoots gains
    /// the resolved provider folders; facts without names pass through unchanged, in input order.
    /// </summary>
    public static List<ManifestFacts> Resolve(List<ManifestFacts> facts)
    {
        // npm names that exist exactly once across the repos are the safe ones to link by name.
        var byNode = UniqueNames(facts, ManifestEcosystem.Node);
        var byJvm = UniqueNames(facts, ManifestEcosystem.Jvm);
        var settings = facts.Where(f => f.Ecosystem == ManifestEcosystem.GradleSettings).Select(f => f.Root).ToList();
        var outFacts = new List<ManifestFacts>(facts.Count);

        foreach (var f in facts)
        {
            if (f.ReferencedNames.Count == 0) { outFacts.Add(f); continue; }
            var roots = new List<string>(f.ReferencedRoots);
            foreach (var name in f.ReferencedNames)
            {
                // Linking needs a PROVIDER'S OWN NAME. Ambiguous names (two folders declare it)
                // link to nothing rather than guessing.
                string? target = f.Ecosystem switch
                {
                    ManifestEcosystem.Node => byNode.GetValueOrDefault(name),
                    ManifestEcosystem.Jvm => byJvm.GetValueOrDefault(name),
                    // A Gradle project path resolves through settings.gradle, not by name.
                    ManifestEcosystem.Gradle => GradleProject(name, f.Root, settings),
                    _ => null,
                };
                if (target is not null) roots.Add(target);
            }
            outFacts.Add(f with
            {
                ReferencedRoots = roots.Where(r => !PathPolicy.Comparer.Equals(r, f.Root)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            });
        }
        return outFacts;
    }

    /// <summary>
    /// A name counts as unique when all its declarers normalize to one root, so the same folder
    /// seen twice still links; a root that fails to normalize counts as an empty path.
    /// </summary>
    private static Dictionary<string, string> UniqueNames(IReadOnlyList<ManifestFacts> facts, ManifestEcosystem ecosystem) =>
        facts.Where(f => f.Ecosystem == ecosystem && !string.IsNullOrEmpty(f.Name))
            .GroupBy(f => f.Name!, StringComparer.Ordinal)
            .Where(g => g.Select(f => Norm(f.Root)).Distinct(PathPolicy.Comparer).Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Root, StringComparer.Ordinal);

    private static string? GradleProject(string projectPath, string from, IReadOnlyList<string> settingsRoots)
    {
        // ":libs:core" becomes "libs/core"; a bare ":" or empty path leaves nothing to resolve.
        var rel = projectPath.TrimStart(':').Replace(':', '/');
        if (rel.Length == 0) return null;
        // The settings file in scope is the nearest ANCESTOR (or same folder) of the project.
        var s = settingsRoots.Where(s => IsAncestor(s, from)).OrderByDescending(s => s.Length).FirstOrDefault();
        return s is null ? null : ManifestFactsReader.ResolveDir(s, rel);
    }

    private static bool IsAncestor(string ancestor, string path)
    {
        var a = Norm(ancestor); var p = Norm(path);
        // The separator check keeps "/a/bc" from counting as inside "/a/b"; an empty normalized
        // ancestor never matches.
        return a.Length > 0 && (PathPolicy.Comparer.Equals(a, p) || (p.Length > a.Length && p.StartsWith(a, PathPolicy.Comparison)
            && (p[a.Length] == '/' || p[a.Length] == '\\')));
    }

    private static string Norm(string path) { try { return PathPolicy.Normalize(path); } catch { return string.Empty; } }
}
