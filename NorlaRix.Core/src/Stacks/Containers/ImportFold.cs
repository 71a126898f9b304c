using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Files.Dependencies.Resolution;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Fold-merges proved by imports.
///
/// Suppose one container's files import another container's source, and that provider has no
/// other dependent. Then the provider is folded into the container that depends on it, instead of
/// standing alone.
/// </summary>
internal static class ImportFold
{
    public static ContainerOverrides Infer(ContainerSet detected, ISymbolStore index, IReadOnlyCollection<string>? separated = null)
    {
        var containers = detected.Real.ToList();
        // A fold needs at least one container to absorb another.
        if (containers.Count < 2) return ContainerOverrides.Empty;

        var crossings = Crossings(detected, index);
        if (crossings.Count == 0) return ContainerOverrides.Empty;

        // Keep a dependent only where all of its crossings point at a single provider.
        var targets = crossings
            .GroupBy(c => c.Dependent, StringComparer.Ordinal)
            .Where(g => g.Select(c => c.Provider).Distinct(StringComparer.Ordinal).Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Provider, StringComparer.Ordinal);
        // Keep a provider only where exactly one container depends on it. A provider shared by
        // several dependents has no single container to fold into.
        var inbound = targets.GroupBy(kv => kv.Value, StringComparer.Ordinal).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);
        var separatedSet = separated is { Count: > 0 }
            ? new HashSet<string>(separated, StringComparer.Ordinal)
            : null;

        // Each provider is absorbed into the container that depends on it. The chain of
        // dependents is followed to its end.
        var merges = new List<ContainerMerge>();
        foreach (var (child, target) in inbound)
        {
            // A container the user separated off stays separate. Folding it back would override
            // an explicit split.
            if (separatedSet is not null && separatedSet.Contains(child)) continue;

            var root = target;
            var hops = 0;
            // The hop bound stops a chase around a cycle.
            while (inbound.TryGetValue(root, out var next))
            {
                // In a cycle such as A provides to B and B provides to A, the chase would never
                // end. A chase that returns to the provider stops there. Otherwise, after as many
                // hops as there are containers it stops at whichever member it reached.
                if (hops++ >= containers.Count) break;
                root = next;
                if (string.Equals(root, child, StringComparison.Ordinal)) break;
            }
            // A chase that ends on the provider itself means the chain looped back, and a
            // container is never merged into itself.
            if (string.Equals(root, child, StringComparison.Ordinal)) continue;

            // Merges are keyed by the chain's end, not the direct dependent. For example, c
            // provides to b and b provides to a, so inbound is {c:b, b:a}. Both c and b get root
            // a, and Coalesce later joins them into one merge a of [a, b, c].
            merges.Add(new ContainerMerge(root, new[] { root, child }));
        }
        if (merges.Count == 0) return ContainerOverrides.Empty;

        return new ContainerOverrides { RepositoryRoot = detected.Root, Merges = Coalesce(merges) };
    }

    /// <summary>
    /// Merges are grouped by target, and members are deduplicated and sorted ordinally. Targets are
    /// sorted too, so the same input always gives the same record.
    /// </summary>
    private static List<ContainerMerge> Coalesce(List<ContainerMerge> merges) =>
        merges
            .GroupBy(m => m.MergedInto, StringComparer.Ordinal)
            .Select(g => new ContainerMerge(g.Key, g.SelectMany(m => m.Members).Distinct(StringComparer.Ordinal).OrderBy(m => m, StringComparer.Ordinal).ToList()))
            .OrderBy(m => m.MergedInto, StringComparer.Ordinal)
            .ToList();

    /// <summary>Directed container-to-container import edges, one per (dependent, provider) pair.</summary>
    private static List<(string Dependent, string Provider)> Crossings(ContainerSet detected, ISymbolStore index)
    {
        // Indexed paths by their PathPolicy.JoinKey, for the module resolver.
        var indexByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        // When two paths share a join key, the later one wins.
        foreach (var file in index.GetFiles()) indexByKey[PathPolicy.JoinKey(file.FilePath)] = file.FilePath;

        var seen = new HashSet<(string, string)>();
        var edges = new List<(string Dependent, string Provider)>();
        // Python packages by import name. This is filled on demand, so repositories with no
        // Python imports pay nothing for the scan.
        var pythonPackages = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in index.AllReferences())
        {
            if (!r.TargetName.StartsWith("@module:", StringComparison.Ordinal)) continue;
            var dependent = detected.AppOf(r.FilePath);
            if (dependent is null) continue;
            var spec = r.TargetName["@module:".Length..];
            var resolved = ModuleSpecifierResolver.Resolve(spec, r.FilePath, indexByKey);
            // The module resolver is tried first. The Python package lookup runs only when nothing
            // indexed resolved, and only for Python source files.
            var target = resolved is not null ? detected.AppOf(resolved)
                : IsPython(r.FilePath) ? PythonPackageContainer(spec, detected, pythonPackages)
                : null;
            if (target is null || string.Equals(dependent, target, StringComparison.Ordinal)) continue;
            // Many files can cross the same boundary, but each (dependent, provider) pair is kept
            // once.
            if (seen.Add((dependent, target))) edges.Add((dependent, target));
        }
        return edges;
    }

    private static bool IsPython(string path)
        => path.EndsWith(".py", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".pyi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The container that owns this Python import name. Returns null when no container owns it
    /// or when several do. Answers are cached per specifier.
    /// </summary>
    private static string? PythonPackageContainer(string specifier, ContainerSet detected, Dictionary<string, string?> memo)
    {
        // A cached null also returns here, so unowned and ambiguous names are scanned only once.
        if (memo.TryGetValue(specifier, out var cached)) return cached;
        string? answer = null;
        // Empty segments are dropped, so ".pkg.mod" is looked up as pkg, mod. A specifier of only
        // dots gives no segments and an answer of null.
        var segments = specifier.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > 0)
            foreach (var c in detected.Real)
            {
                if (Owns(c.Root, segments))
                {
                    // When a second container also owns the name, the import is ambiguous. Null is
                    // cached so no edge is ever drawn for it.
                    if (answer is not null && !string.Equals(answer, c.Key, StringComparison.Ordinal)) { memo[specifier] = null; return null; }
                    answer = c.Key;
                }
            }
        memo[specifier] = answer;
        return answer;
    }

    // A package directly under the container root, or under its src/ directory.
    private static bool Owns(string root, string[] segments)
    {
        foreach (var dir in new[] { root, Path.Combine(root, "src") })
            if (IsPackage(Path.Combine(dir, segments[0])) && ModuleExists(dir, segments)) return true;

        // Failing those, the container root may itself be the package named by the first segment.
        if (IsPackage(root) && string.Equals(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), segments[0], StringComparison.Ordinal)
            && ModuleExists(root, segments[1..])) return true;
        return false;
    }

    private static bool IsPackage(string dir) => SafeExists(Path.Combine(dir, "__init__.py"));

    /// <summary>
    /// True when the dotted path under baseDir names a module file (.py or .pyi) or a package
    /// directory.
    /// </summary>
    private static bool ModuleExists(string baseDir, string[] segments)
    {
        string candidate;
        // Path.Combine throws on some malformed segments, and such a name is treated as no module.
        try { candidate = Path.Combine(new[] { baseDir }.Concat(segments).ToArray()); }
        catch { return false; }
        return SafeExists(candidate + ".py") || SafeExists(candidate + ".pyi") || IsPackage(candidate);
    }

    private static bool SafeExists(string path) { try { return File.Exists(path); } catch { return false; } }
}
