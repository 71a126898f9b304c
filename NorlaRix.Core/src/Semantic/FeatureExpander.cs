using NorlaRix.Core.Common;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Relationships.Boundaries;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// Deterministic feature -> file map from definitions + R2 graph. Exact seeds
/// (R6.3), edge-expanded with depth/shared caps (R6.4). Spec: DESIGN-v5 R6.3-R6.4.
/// </summary>
public static class FeatureExpander
{
    // R6.4 expansion caps (implementation constants).
    private const int ReachCap = 500;
    /// <summary>
    /// The lowest shared threshold, used when half the feature count is smaller.
    /// </summary>
    private const int MinimumOverlapFloor = 2;
    private const int HopLimit = 3;

    // A seed that reaches at least this share of the repository is part of the
    // stack, not part of the feature placed on it. Without this, a workspace
    // that declares several features stamps every file -- app config, the
    // container, a client's own models -- with each of them, and every query
    // drowns in one block (design doc 2026-08-29).
    private const double OmnipresentSeedShare = 0.6;

    // Below this size there is too little for "omnipresent" to mean anything,
    // and a small workspace would otherwise lose its only seed.
    private const int OmnipresentSeedMinimumFiles = 12;

    /// <summary>Identical store -> identical map; all iteration ordinal. Boundary nodes are never seeds/reached.</summary>
    public static FeatureMap Expand(
        IReadOnlyList<FeatureDefinition> definitions,
        IReadOnlyList<FeatureSeed> seeds,
        RelationshipGraph graph,
        bool userConfirmed = false)
    {
        // Without definitions or graph nodes there is nothing to seed, so the empty map is
        // returned. A null graph is treated the same way.
        if (definitions.Count == 0 || graph is null || graph.Nodes.Count == 0)
            return FeatureMap.Empty;

        var seedById = new Dictionary<string, FeatureSeed>(StringComparer.Ordinal);
        // If two seeds share an id, the later one in the list replaces the earlier.
        foreach (var s in seeds) seedById[s.Id] = s;

        // R6.4 "every file in the repo graph" and the reach target are non-boundary
        // nodes; boundary pseudo-nodes are never assigned to.
        var nodes = graph.Nodes.Where(n => !BoundaryCatalog.IsBoundaryId(n.Id)).ToList();
        var nodeByPath = new PathIndex<string>();
        // A node without a File is indexed under its Id, so seed paths can still match it.
        foreach (var n in nodes) nodeByPath.Add(n.File ?? n.Id, n.Id);

        var adjacency = BuildAdjacency(graph);

        // 1) Resolve every feature's seed files to nodes first, so a file that
        //    declares a different feature is never walked through for this one.
        var declared = new List<Dictionary<string, SeedOrigin>>(definitions.Count);
        var reached = new List<Dictionary<string, ReachHit>>(definitions.Count);
        foreach (var definition in definitions)
            declared.Add(ResolveSeeds(definition, seedById, nodeByPath));

        // 2) Detect the seeds the whole repository reaches before any feature
        //    is allowed to spend the reach cap on -- otherwise declaration
        //    order decides what survives, and `src/App.Client` (which declares
        //    nothing this indexer recognises) goes last and loses all its
        //    declared files to OTHERS.
        var omnipresent = OmnipresentSeeds(declared, adjacency, nodes.Count);

        // 3) Non-boundary node ids a seed already declares are assigned from
        //    the Seed edge; excluded and omnipresent seeds are not walked from.
        int dropped = 0, beyondHopLimit = 0;
        foreach (var seedNodes in declared)
            reached.Add(Reach(seedNodes, adjacency, omnipresent, ref dropped, ref beyondHopLimit));

        // dropped and beyondHopLimit are summed over all features, so the totals are per map, not
        // per feature.
        return Assign(
            definitions, declared, reached, totalFiles: nodes.Count, dropped,
            beyondHopLimit, omnipresent, userConfirmed);
    }

    /// <summary>Directed adjacency over all edge types; ordinal-sorted at traversal time.</summary>
    private static Dictionary<string, List<string>> BuildAdjacency(RelationshipGraph graph)
    {
        var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var e in graph.Edges)
        {
            // Self-edges are left out, so a file never counts as reaching itself.
            if (string.Equals(e.SourceId, e.TargetId, StringComparison.Ordinal)) continue;
            if (!adj.TryGetValue(e.SourceId, out var targets))
                adj[e.SourceId] = targets = new List<string>();
            // Duplicate edges stay in the list. The visited and seen sets absorb them during
            // traversal.
            targets.Add(e.TargetId);
        }
        return adj;
    }

    /// <summary>
    /// Seeds the combined frontier reaches at least a share of the rest of the
    /// repository. They are not given a feature at all: they are what every
    /// feature stands on, and a declaring file still names them through its
    /// own Seed facts. Measured from the set of seeds rather than one feature,
    /// so two seeds that are each omnipresent are caught together.
    /// </summary>
    private static HashSet<string> OmnipresentSeeds(
        List<Dictionary<string, SeedOrigin>> declared,
        Dictionary<string, List<string>> adjacency,
        int fileCount)
    {
        var omnipresent = new HashSet<string>(StringComparer.Ordinal);
        // With fewer than 12 non-boundary nodes the set stays empty, so every seed is walked from.
        if (fileCount < OmnipresentSeedMinimumFiles) return omnipresent;
        // Rounds up so that the share is never undershot. With 20 files, 20 * 0.6 = 12 exactly.
        // With 13 files, 7.8 becomes 8.
        var threshold = (int)Math.Ceiling(fileCount * OmnipresentSeedShare);

        var candidates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dictionary in declared) foreach (var file in dictionary.Keys) candidates.Add(file);

        foreach (var file in candidates)
        {
            if (!ReachesAtLeast(file, adjacency, threshold)) continue;
            omnipresent.Add(file);
        }
        return omnipresent;
    }

    // A breadth-first count that stops at the threshold -- this runs at index
    // time over every seed the repository has, so it must not walk the whole
    // graph for each one of them.
    private static bool ReachesAtLeast(
        string from,
        Dictionary<string, List<string>> adjacency,
        int threshold)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { from };
        var queue = new Queue<string>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            // Nodes without outgoing edges simply end that branch.
            if (!adjacency.TryGetValue(queue.Dequeue(), out var out_)) continue;
            foreach (var t in out_)
            {
                if (BoundaryCatalog.IsBoundaryId(t) || !seen.Add(t)) continue;
                // seen already holds the start node, so Count - 1 is the number of other files
                // reached. With a threshold of 12, it returns as soon as the twelfth distinct
                // non-boundary file is added, without draining the queue.
                if (seen.Count - 1 >= threshold) return true;
                queue.Enqueue(t);
            }
        }
        return false;
    }

    /// <summary>Exact seed -> node resolution for one feature. Full-file = whole file (R6.3).</summary>
    private static Dictionary<string, SeedOrigin> ResolveSeeds(
        FeatureDefinition definition,
        Dictionary<string, FeatureSeed> seedById,
        PathIndex<string> nodeByPath)
    {
        var result = new Dictionary<string, SeedOrigin>(StringComparer.Ordinal);
        foreach (var seedId in definition.SeedIds)
        {
            // Seed ids with no matching seed, and files with no graph node, are skipped without
            // error. A feature may end up with no declared files.
            if (!seedById.TryGetValue(seedId, out var seed)) continue;
            foreach (var file in seed.SourceFiles)
            {
                if (!nodeByPath.TryGet(file, out var nodeId)) continue;
                // When several seeds of one feature name the same file, the first seed id in
                // SeedIds order supplies the origin text.
                if (!result.ContainsKey(nodeId))
                    result[nodeId] = new SeedOrigin(seed.Id, Describe(seed), Noun(seed));
            }
        }
        return result;
    }

    private static string Describe(FeatureSeed seed) => seed.Kind switch
    {
        FeatureSeedKind.Route => $"declares route {seed.Name}",
        FeatureSeedKind.ConsumedRoute => $"calls {seed.Name}",
        FeatureSeedKind.Page => $"declares page {seed.Name}",
        FeatureSeedKind.Entity => $"declares entity {seed.Name}",
        FeatureSeedKind.Screen => $"is the {seed.Name} screen",
        _ => $"declares {seed.Name}",
    };

    /// <summary>
    /// Phrasing that reads after `#featured on &lt;this&gt;` -- the same
    /// justification as the direct form, performed by a different label, so
    /// the Seed edge the Tagger adds produces the same rendering.
    /// </summary>
    private static string Noun(FeatureSeed seed) => seed.Kind switch
    {
        FeatureSeedKind.Route => $"route {seed.Name}",
        FeatureSeedKind.ConsumedRoute => $"the call to {seed.Name}",
        FeatureSeedKind.Page => $"page {seed.Name}",
        FeatureSeedKind.Entity => $"entity {seed.Name}",
        FeatureSeedKind.Screen => $"the {seed.Name} screen",
        _ => seed.Name,
    };

    /// <summary>
    /// R6.4 reach from one feature's file-level seed nodes: hop-layered BFS
    /// (shortest-hops), depth cap (K=3), total node cap (N=500), sorted frontier.
    /// </summary>
    private static Dictionary<string, ReachHit> Reach(
        Dictionary<string, SeedOrigin> seedNodes,
        Dictionary<string, List<string>> adjacency,
        HashSet<string> omnipresent,
        ref int dropped,
        ref int beyondHopLimit)
    {
        var reached = new Dictionary<string, ReachHit>(StringComparer.Ordinal);
        // All seed nodes start as visited, including omnipresent ones. A seed can therefore never
        // show up as a reached file of its own feature, even though omnipresent seeds are not
        // walked from.
        var visited = new HashSet<string>(seedNodes.Keys, StringComparer.Ordinal);

        // Every node the seed *reaches* is still walked from. Only the
        // providers this repository reaches it THROUGH are dropped up
        // front: their fan-in is what makes them omnipresent, and walking
        // them only hands every feature the same block back.
        var frontier = new Dictionary<string, SeedOrigin>(StringComparer.Ordinal);
        foreach (var (file, origin) in seedNodes)
            if (!omnipresent.Contains(file)) frontier[file] = origin;

        var hop = 0;
        while (frontier.Count > 0)
        {
            hop++;
            var neighbours = new Dictionary<string, SeedOrigin>(StringComparer.Ordinal);
            foreach (var (node, origin) in frontier)
            {
                if (!adjacency.TryGetValue(node, out var out_)) continue;
                foreach (var target in out_)
                {
                    if (BoundaryCatalog.IsBoundaryId(target)) continue;
                    if (visited.Contains(target)) continue;
                    // Several origins: the lowest seed id names the job, so
                    // the reason cannot wobble.
                    if (!neighbours.TryGetValue(target, out var seen) ||
                        string.CompareOrdinal(origin.SeedId, seen.SeedId) < 0)
                        neighbours[target] = origin;
                }
            }

            // Sorting here makes the reached map and both counters repeatable for the same graph.
            foreach (var target in neighbours.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                visited.Add(target);
                // A target is marked visited before the hop and cap checks. Files past the limit
                // are therefore counted once, not once per path. The walk still continues from
                // them, so every further layer is counted into beyondHopLimit until the graph runs
                // out.
                if (hop > HopLimit) { beyondHopLimit++; continue; }
                // Targets are taken in ordinal order within each layer. Which files survive the
                // 500 cap depends only on the ids, not on edge or dictionary order.
                if (reached.Count >= ReachCap) { dropped++; continue; }
                reached[target] = new ReachHit(hop, neighbours[target]);
            }
            // The next frontier holds every newly found target, including ones dropped by either
            // cap. The cap limits what is recorded, not what is walked.
            frontier = neighbours;
        }
        return reached;
    }

    /// <summary>
    /// Shared-cap detection across features (half the feature count, at least 2).
    /// Declared seed files always Evidence 0/1; expanded Inferred; Shared only synthetic alone (R6.4).
    /// </summary>
    private static FeatureMap Assign(
        IReadOnlyList<FeatureDefinition> definitions,
        List<Dictionary<string, SeedOrigin>> declared,
        List<Dictionary<string, ReachHit>> reached,
        int totalFiles,
        int dropped,
        int beyondHopLimit,
        HashSet<string> omnipresentSeeds,
        bool userConfirmed)
    {
        var declaredEvidence = userConfirmed ? FeatureEvidence.UserAssigned : FeatureEvidence.Seed;
        var overlapCount = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var reachedSet in reached)
            foreach (var nodeId in reachedSet.Keys)
                overlapCount[nodeId] = overlapCount.GetValueOrDefault(nodeId) + 1;

        // A file counts as shared only when more features than this reach it, since the
        // comparisons below use ">". With 7 definitions, 7 / 2 = 3, so 4 features are needed. With
        // 3 definitions, the floor of 2 applies, so all 3 are needed.
        var threshold = Math.Max(MinimumOverlapFloor, definitions.Count / 2);
        // Keys go through FeatureMap.Norm and compare case-insensitively. Two node paths differing
        // only in case therefore share one fact list.
        var byFile = new Dictionary<string, List<FeatureFact>>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < definitions.Count; i++)
        {
            var feature = definitions[i].Name;

            // Declared seeds are always recorded, whatever their overlap count and whether or not
            // they are omnipresent.
            foreach (var (file, origin) in declared[i])
                Add(byFile, file, new FeatureFact(feature, declaredEvidence, origin.Declares));

            foreach (var (file, hit) in reached[i])
            {
                // A file reached by too many features gets no inferred fact from any of them. It
                // may still receive the Shared label below.
                if (overlapCount.GetValueOrDefault(file) > threshold) continue;
                Add(byFile, file, new FeatureFact(
                    feature, FeatureEvidence.Reached,
                    $"reached from {hit.Origin.Noun} ({Hops(hit.Hops)})") { Hops = hit.Hops });
            }
        }

        // Synthetic Shared label only for files no declaration layer owns.
        foreach (var (file, count) in overlapCount)
        {
            // This runs after every feature is added, so a declared fact from any feature keeps
            // the Shared label off the file.
            if (count <= threshold || DeclaresSomething(byFile, file)) continue;
            Add(byFile, file, new FeatureFact("Shared", FeatureEvidence.Shared, $"used by {count} features"));
        }

        // Features are listed in definition order, not sorted.
        var ordered = definitions.Select(d => d.Name).ToList();
        return new FeatureMap(ordered, byFile, totalFiles)
        {
            DroppedByCap = dropped,
            DroppedByHopLimit = beyondHopLimit,
            OmnipresentSeeds = omnipresentSeeds
                .Select(FeatureMap.Norm).OrderBy(p => p, StringComparer.Ordinal).ToList(),
        };
    }

    private static string Hops(int hops) => hops == 1 ? "1 hop" : $"{hops} hops";

    private static bool DeclaresSomething(Dictionary<string, List<FeatureFact>> byFile, string file)
    {
        // Looks up the normalized key, the same one Add writes under.
        if (!byFile.TryGetValue(FeatureMap.Norm(file), out var facts)) return false;
        return facts.Any(f =>
            f.Evidence is FeatureEvidence.Seed or FeatureEvidence.UserAssigned);
    }

    private static void Add(Dictionary<string, List<FeatureFact>> byFile, string file, FeatureFact fact)
    {
        var key = FeatureMap.Norm(file);
        if (!byFile.TryGetValue(key, out var facts)) byFile[key] = facts = [];
        // Only the first fact per feature is kept. Declared facts are added before inferred ones
        // for the same feature, so a seed file reached by its own feature keeps its declared
        // evidence.
        if (!facts.Any(f => string.Equals(f.Feature, fact.Feature, StringComparison.Ordinal)))
            facts.Add(fact);
    }

    /// <summary>A seed's file-level origin: enough to say which seed a file reached through, and why it is one.</summary>
    private readonly record struct SeedOrigin(string SeedId, string Declares, string Noun);

    private readonly record struct ReachHit(int Hops, SeedOrigin Origin);
}
