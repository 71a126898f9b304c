using NorlaRix.Core.Common;

namespace NorlaRix.Core.Stacks.Containers;

public sealed class ContainerDetector
{
    /// <summary>
    /// This is the per-glob limit on manifest files read. Files past it are never parsed.
    /// </summary>
    private const int ManifestCap = 400;

    public ContainerSet Detect(string root, RepoScan scan, IReadOnlyList<string> indexedFiles)
    {
        // Any exception yields an empty set that keeps the root and carries a merged reason, so
        // detection never throws to the caller.
        try { return DetectCore(root, scan, indexedFiles); }
        catch { return ContainerSet.Empty with { Root = root, MergedReason = "detection failed" }; }
    }

    private ContainerSet DetectCore(string root, RepoScan scan, IReadOnlyList<string> indexedFiles)
    {
        string absoluteRoot = Path.GetFullPath(root);
        var rejections = new List<ContainerRejection>();

        // 0a. a shared version catalog, read once, so a manifest that says
        //     `alias(libs.plugins.x)` still says what `x` resolves to.
        var catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // At most ManifestCap catalog files are read. On a duplicate key the first catalog read
        // keeps its value.
        foreach (var (_, content) in scan.ReadEach("libs.versions.toml", ManifestCap))
            foreach (var (key, value) in ManifestFactsReader.ReadPluginCatalog(content))
                catalog.TryAdd(key, value);

        // 0b. one pass, strictly parsed, order decided in the reader not here.
        var facts = new List<ManifestFacts>();
        var seenPaths = new HashSet<string>(PathPolicy.Comparer);
        foreach (var glob in ManifestFactsReader.Globs)
        {
            foreach (var (rel, content) in scan.ReadEach(glob, ManifestCap))
            {
                // A manifest matched by more than one glob is read once, with the first glob in
                // Globs order winning.
                if (!seenPaths.Add(rel)) continue;
                facts.Add(ManifestFactsReader.Read(rel, content, catalog));
            }
        }

        facts = ManifestLinks.Resolve(facts);

        // 1. group by containing folder; one container per folder, facts merged.
        var candidates = facts
            .GroupBy(f => SafeNormalize(f.Root), PathPolicy.Comparer)
            .Where(g => g.Key.Length > 0)
            .Select(g => new Candidate(RelativeKey(absoluteRoot, g.First().Root), Path.GetFullPath(g.First().Root),
                                       g.Key, g.ToList()))
            .OrderBy(c => Depth(c.Normalized)).ThenBy(c => c.Normalized, StringComparer.Ordinal)
            .ToList();

        // 1b. explicit structure comes before convention, full stop. A build
        //     manifest that names another project's folder is telling the truth
        //     about a boundary the file tree only guesses at.
        var declared = new Dictionary<string, HashSet<string>>(PathPolicy.Comparer);
        var declaredBy = new Dictionary<string, string>(PathPolicy.Comparer);
        foreach (var m in facts.Where(f => f.DeclaredMembers.Count > 0))
        {
            string workspace = SafeNormalize(m.Root);
            if (!declared.TryGetValue(workspace, out var members)) declared[workspace] = members = new(PathPolicy.Comparer);
            foreach (var raw in m.DeclaredMembers)
            {
                string member = SafeNormalize(raw);
                // Blank or unnormalizable entries, and a workspace naming itself, are skipped so a
                // root never counts as its own member.
                if (member.Length == 0 || member == workspace) continue;
                members.Add(member);
                // first declaration wins when two workspaces name the same folder,
                // and we keep the exact line so the reason can point at it.
                declaredBy.TryAdd(member, m.MemberSource ?? "declared as a member");
            }
        }

        // 2. does it run, and does it declare itself to? keep, else reject.
        //    A member of a declared workspace is kept even when its own project
        //    file defines no runnable artifact — that is what makes it a member.
        var verdicts = new Dictionary<string, RunnableVerdict>(PathPolicy.Comparer);
        foreach (var c in candidates)
        {
            // The test check runs before runnability, so a runnable test project is still rejected
            // as a test.
            var test = c.Manifests.FirstOrDefault(m => m.IsTestProject);
            if (test is not null) { rejections.Add(new(c.Root, "test project", test.TestReason ?? "declared test project")); continue; }

            var v = RunnableProbe.Evaluate(c.Root, c.Manifests);
            if (!v.Runnable) { rejections.Add(new(c.Root, "not runnable", NotRunnableReason(c))); continue; }

            verdicts[c.Normalized] = v;
        }

        // 2b. a declared workspace root stops being a container. It contributed
        //     members, and its own text/resource files still want a home — they
        //     land on the repo-root catch-all.
        var runnableBefore = new HashSet<string>(verdicts.Keys, PathPolicy.Comparer);
        // This pass tests membership against runnableBefore, which is fixed before the loop.
        // Removing one root therefore cannot change whether another root's members still count as
        // runnable.
        foreach (var kv in candidates.Where(c => runnableBefore.Contains(c.Normalized)).ToList())
        {
            // A workspace root is dissolved only when at least one of its declared members is
            // runnable itself. A workspace with no runnable members stays as its own container.
            if (!declared.TryGetValue(kv.Normalized, out var members) || !members.Any(runnableBefore.Contains)) continue;
            string by = kv.Manifests.FirstOrDefault(m => m.MemberSource is not null)?.MemberSource ?? "declared members";
            verdicts.Remove(kv.Normalized);
            rejections.Add(new(kv.Root, "workspace root", $"{by} — contributes its members, not itself"));
        }

        // A folder that dissolved is not a build input, so it cannot fold anything.
        var runnableNow = new HashSet<string>(verdicts.Keys, PathPolicy.Comparer);
        var byNormalized = candidates.ToDictionary(c => c.Normalized, c => c, PathPolicy.Comparer);

        // Folding is a build rule, not a similarity judgment: a project cannot compile
        // without the projects it depends on, so its files are not evidence of a
        // separate unit of work. What the manifests prove is where the boundary
        // actually is, and it is the outermost one, not the folder name appearing
        // mid-path.
        var dependency = new Dictionary<string, string>(PathPolicy.Comparer);
        foreach (var c in candidates.Where(c => runnableNow.Contains(c.Normalized)))
        {
            var outers = c.Manifests.SelectMany(m => m.ReferencedRoots)
                .Select(SafeNormalize).Where(r => runnableNow.Contains(r) && !PathPolicy.Comparer.Equals(r, c.Normalized))
                .Distinct(PathPolicy.Comparer).ToList();
            // Only a single runnable reference counts as an owner. With zero or several, the
            // project stays where it is.
            if (outers.Count == 1) dependency[c.Normalized] = outers[0];
        }

        // Keep only projects a single dependent needs, then follow the chain to
        // the outermost dependent.
        var condensed = dependency.GroupBy(kv => kv.Value, PathPolicy.Comparer)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Key, PathPolicy.Comparer);
        // Closure keys are repository-relative keys, not normalized paths, matching Container.Key
        // for the Folded lists.
        var closure = new Dictionary<string, string>(StringComparer.Ordinal);
        var foldedRoots = new List<(string, string)>();
        foreach (var (inner, direct) in condensed)
        {
            string outer = direct;
            // The hop limit bounds the walk by the candidate count, so a cycle in the condensed
            // map stops there instead of looping forever.
            for (int hop = 0; !PathPolicy.Comparer.Equals(outer, inner) && condensed.TryGetValue(outer, out string? next) && hop < candidates.Count; hop++) outer = next;
            // A chain that returns to its own start folds nothing; the project keeps its verdict.
            if (PathPolicy.Comparer.Equals(outer, inner)) continue;
            if (!byNormalized.TryGetValue(inner, out var from) || !byNormalized.TryGetValue(outer, out var to)) continue;
            verdicts.Remove(from.Normalized);
            closure[from.Key] = to.Key;
            foldedRoots.Add((to.Key, from.Root));
            rejections.Add(new(from.Root,
                $"folded into {to.Key}", $"{Path.GetFileName(to.Root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))} declares a build dependency on it — cannot build without it"));
        }

        // 3. nesting: a runnable candidate inside another's root folds into it,
        //    unless that container declares it as a member.
        var containers = new List<Container>();
        var foldedInto = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (inner, outer) in closure)
        {
            if (!foldedInto.TryGetValue(outer, out var list)) foldedInto[outer] = list = new();
            list.Add(inner);
        }

        // ToList takes a snapshot of the kept candidates before the loop, while containers grows
        // inside it.
        foreach (var c in candidates.Where(c => verdicts.ContainsKey(c.Normalized)).ToList())
        {
            // Candidates are sorted by depth, so every container added earlier is shallower or at
            // the same depth. Taking the last match picks the innermost enclosing container.
            var enclosing = containers.LastOrDefault(a =>
                PathPolicy.Contains(SafeNormalize(a.Root), c.Normalized) && !PathPolicy.Comparer.Equals(SafeNormalize(a.Root), c.Normalized));

            if (enclosing is not null)
            {
                var members = declared.TryGetValue(SafeNormalize(enclosing.Root), out var ys) ? ys : null;
                bool isDeclared = members is not null && members.Contains(c.Normalized);
                if (!isDeclared)
                {
                    if (!foldedInto.TryGetValue(enclosing.Key, out var list)) foldedInto[enclosing.Key] = list = new();
                    list.Add(c.Key);
                    rejections.Add(new(c.Root, $"folded into {enclosing.Key}", "nested, and not declared as a member by it"));
                    continue;
                }
            }

            var verdict = verdicts[c.Normalized];
            bool declaredBoundary = declaredBy.TryGetValue(c.Normalized, out var source);

            containers.Add(new Container(c.Key, c.Root,
                c.Manifests.Select(m => m.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                    ?? Path.GetFileName(c.Root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                declaredBoundary ? ContainerEvidence.Declared : verdict.Evidence,
                declaredBoundary ? source + "; " + verdict.Reason : verdict.Reason)
            {
                Manifests = c.Manifests.Select(m => m.Path).ToList(),
                Languages = c.Manifests.Select(m => m.Language).Where(l => l.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(l => l, StringComparer.Ordinal).ToList(),
            });
        }

        // Containers are ordered by key so output order is stable regardless of candidate depth
        // order.
        containers = containers.OrderBy(c => c.Key, StringComparer.Ordinal).Select(a =>
            foldedInto.TryGetValue(a.Key, out var inside) ? a with { Folded = inside } : a).ToList();

        // 4. ownership over every indexed file, folded members included, plus the
        //    catch-all for anything no container reaches.
        var map = ContainerMap.Build(containers.Select(a => (a.Key, a.Root))
            .Concat(foldedRoots).ToList(), indexedFiles);
        var counts = map.Counts;

        var all = containers.Select(a => a with { FileCount = counts.GetValueOrDefault(a.Key) }).ToList();
        // Files that no container root reaches are counted under the synthetic "<repo-root>" key.
        // That container is added only when the count is above zero.
        int outsideRoot = counts.GetValueOrDefault("<repo-root>");
        if (outsideRoot > 0)
            all.Add(new Container("<repo-root>", absoluteRoot, "repo-root",
                                  ContainerEvidence.Convention, "outside every container root")
            { FileCount = outsideRoot, IsSynthetic = true });

        // 4b. coverage guard: if the adjudicated manifests barely attribute anything
        //     to containers, the partitioning was the wrong one — keep everything merged instead.
        int totalFiles = indexedFiles.Count;
        // Coverage counts only candidates with an adjudicated manifest, and they are counted
        // before rejection or folding. It measures what the manifests themselves attribute, not
        // the final partition.
        var adjudicatedMap = ContainerMap.Build(candidates.Where(c => c.Manifests.Any(m => m.Adjudicated))
            .Select(c => (c.Key, c.Root)).ToList(), indexedFiles);
        int outOfContainers = adjudicatedMap.Counts.Where(kv => kv.Key != "<repo-root>").Sum(kv => kv.Value);
        var set = new ContainerSet(absoluteRoot, all.OrderBy(c => c.Key, StringComparer.Ordinal).ToList(), map, totalFiles, outOfContainers, string.Empty);
        // The merge rule only applies with two or more real containers. For example, 1000 indexed
        // files with 500 attributed gives 50%, which is below 0.6, so the set stays merged; the
        // catch-all container is not counted.
        if (set.Containers.Count(c => !c.IsSynthetic) >= 2 && set.Coverage < 0.6)
            set = set with { MergedReason = $"coverage {set.Coverage * 100:F0}% — staying merged" };

        // Rejections are set only on a successful run, so a failed run leaves the previous list in
        // place.
        Rejections = rejections.OrderBy(r => r.Root, StringComparer.Ordinal).ToList();
        return set;
    }

    private static string NotRunnableReason(Candidate c)
    {
        string? why = c.Manifests.FirstOrDefault(m => m.ConsumableReason is not null)?.ConsumableReason;
        if (why is not null) return why;

        string files = string.Join(", ", c.Manifests.Select(m => Path.GetFileName(m.Path)).Distinct(StringComparer.Ordinal));
        if (!c.Manifests.Any(m => m.Ecosystem == ManifestEcosystem.DotNet))
            return files + ": no runnable artifact declared";
        // This branch is reached only when some manifest is from the DotNet ecosystem.
        return files + ": no <OutputType> (defaults to Library)";
    }

    public IReadOnlyList<ContainerRejection> Rejections { get; private set; } = Array.Empty<ContainerRejection>();

    /// <summary>Separator-normalized path segment depth (purely structural).</summary>
    private static int Depth(string normalizedPath) => normalizedPath.Count(ch => ch is '/' or '\\');

    /// <summary>Root folder key relative to repository root (deterministic, path-agnostic).</summary>
    private static string RelativeKey(string repoRoot, string path)
    {
        try
        {
            string rel = Path.GetRelativePath(repoRoot, Path.GetFullPath(path));
            string key = rel.Replace('\\', '/').Trim('/');
            // The repository root itself maps to "." instead of an empty key.
            return key.Length == 0 || key == "." ? "." : key;
        }
        catch { return Path.GetFileName(path); }
    }

    private static string SafeNormalize(string path)
    {
        // Blank input and normalizer failures both give an empty string, which callers treat as
        // "no usable path".
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try { return PathPolicy.Normalize(path); } catch { return string.Empty; }
    }

    private sealed record Candidate(string Key, string Root, string Normalized, IReadOnlyList<ManifestFacts> Manifests);
}
