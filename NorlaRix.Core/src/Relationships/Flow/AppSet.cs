using System.Collections.Concurrent;
using NorlaRix.Core.Common;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Relationships.Flow;

/// <summary>
/// The app boundaries INSIDE one repo — the repo's real containers, with the API contracts between
/// them — or <see cref="Empty"/> when the repo holds fewer than two: boundaries, focus and the
/// overview tower only exist in a repo with more than one app to show.
///
/// Built once at the handler edge and carried by the flow graph, so focus resolution and the
/// overview renderer work from the same head without re-deriving it.
/// </summary>
internal sealed class AppSet
{
    /// <summary>The empty head — no containers, no mapping, no contracts.</summary>
    public static readonly AppSet Empty = new([], ContainerMap.Empty, []);

    /// <summary>
    /// Kept so AppOf can resolve owners without holding the whole ContainerSet.
    /// </summary>
    private readonly ContainerMap _map;

    // Per-file owner memo — a file's owning app is asked for many times over.
    private readonly ConcurrentDictionary<string, string?> _appOfMemo = new(PathPolicy.Comparer);

    /// <summary>
    /// The constructor is private. Instances come only from From or Empty, so a non-empty set
    /// always holds at least two apps.
    /// </summary>
    private AppSet(IReadOnlyList<Container> all, ContainerMap map, IReadOnlyList<AppContract> contracts)
    {
        All = all;
        _map = map;
        Contracts = contracts;
    }

    /// <summary>The repo's app containers, by key.</summary>
    public IReadOnlyList<Container> All { get; }

    /// <summary>The API contracts between the repo's own apps, ordered by consumer, then provider.</summary>
    public IReadOnlyList<AppContract> Contracts { get; }

    /// <summary>
    /// This is 0 for Empty and otherwise at least 2.
    /// </summary>
    public int Count => All.Count;

    /// <summary>The key of the app whose boundary owns a repo-relative file path, or
    /// <see langword="null"/> when the file is none of the repo's apps' own.</summary>
    public string? AppOf(string filePath)
    {
        // An empty set, or an empty path, never reaches the map, so Empty holds no memo entries.
        if (Count == 0 || string.IsNullOrEmpty(filePath)) return null;

        // The memo also stores null results, so a file outside every app is asked of the map only
        // once. The lambda is static and receives the map as state, so it captures nothing.
        return _appOfMemo.GetOrAdd(
            filePath,
            static (p, map) =>
            {
                var key = map.Assign(p);
                // The repo-root sentinel is turned into null, so callers test for null instead of
                // the literal.
                return key == "<repo-root>" ? null : key;
            },
            _map);
    }

    /// <summary>
    /// This is a linear scan over All, with an ordinal key match. It returns null for an unknown
    /// key.
    /// </summary>
    public Container? ByKey(string key)
        => All.FirstOrDefault(c => c.Key == key);

    /// <summary>Derives the head from a repository's containers and its stack's route model —
    /// <see cref="Empty"/> when the repo holds fewer than two real apps.</summary>
    public static AppSet From(ContainerSet containers, StackReport? stack)
    {
        // The list is sorted by key ordinally, so All and ByKey behave the same for the same
        // containers.
        var all = containers.Real.OrderBy(c => c.Key, StringComparer.Ordinal).ToList();
        if (all.Count < 2) return Empty;

        // Without a stack model the apps are still mapped, but no contracts are produced.
        var contracts = stack is null
            ? Array.Empty<AppContract>()
            : AppContractResolver.Resolve(stack, containers.Map, all);

        return new AppSet(all, containers.Map, contracts);
    }
}
