using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Containers;

/// <summary>
/// Assigns every repository-relative file path to exactly one <see cref="Container"/>.
/// </summary>
/// <remarks>
/// <para>
/// Resolution is deepest-root-wins: each container carries its manifest directory, and
/// a file belongs to the container whose root is the longest directory prefix of that
/// file. A file with no container (top-level scripts, repository-wide assets, a root
/// manifest's own sources) belongs to <c>&lt;repo-root&gt;</c>.
/// </para>
/// <para>
/// The indexed files are resolved once when the map is built, so assigning them later is
/// one dictionary lookup per file rather than a pass over every container.
/// </para>
/// </remarks>
public sealed class ContainerMap
{
    /// <summary>The map for a repository with no container at all. Used before detection
    /// has run and in tests that hand-build facts.</summary>
    public static readonly ContainerMap Empty = new([], []);

    /// <summary>
    /// _keys and _rootsNormalized are parallel arrays: entry i of one belongs to entry i of the
    /// other, in scan order.
    /// </summary>
    private readonly string[] _keys;
    private readonly string[] _rootsNormalized;
    /// <summary>
    /// Only the files indexed at build time, keyed by normalized path under the path policy's
    /// comparer.
    /// </summary>
    private readonly Dictionary<string, string> _byFile;

    private ContainerMap(
        IReadOnlyList<(string Key, string Root)> roots,
        IReadOnlyList<string> indexedFiles)
    {
        // Longest root first, then ordinal by root, keeps the scan deterministic.
        var ordered = roots
            .Select(r => (r.Key, Root: SafeNormalize(r.Root)))
            .Where(r => r.Root.Length > 0)
            .OrderByDescending(r => r.Root.Length)
            .ThenBy(r => r.Root, StringComparer.Ordinal)
            .ToList();
        // Because longer roots come first, the first root that contains a path is also its
        // deepest. For roots "src" and "src/app", the file "src/app/x.cs" matches "src/app" before
        // "src".
        _keys = ordered.Select(r => r.Key).ToArray();
        _rootsNormalized = ordered.Select(r => r.Root).ToArray();

        _byFile = new Dictionary<string, string>(NorlaRix.Core.Common.PathPolicy.Comparer);
        foreach (var file in indexedFiles)
        {
            var normalized = SafeNormalize(file);
            // A path that is blank or fails normalization is left out of the index. Assign also
            // normalizes it to empty, so it still goes to <repo-root>.
            if (normalized.Length == 0)
            {
                continue;
            }

            // Two inputs that normalize to the same path overwrite one entry with the same result,
            // because resolution depends only on the normalized path.
            _byFile[normalized] = ResolveByScan(normalized);
        }
    }

    /// <summary>
    /// Builds the map during detection. The constructor stays private because only
    /// detection is allowed to hand this class its index.
    /// </summary>
    internal static ContainerMap Build(
        IReadOnlyList<(string Key, string Root)> roots,
        IReadOnlyList<string> indexedFiles) => new(roots, indexedFiles);

    /// <summary>
    /// Takes the given arrays and dictionary as they are. Rewrite is the only caller, and it passes
    /// freshly built collections.
    /// </summary>
    private ContainerMap(string[] keys, string[] rootsNormalized, Dictionary<string, string> byFile)
    {
        _keys = keys;
        _rootsNormalized = rootsNormalized;
        _byFile = byFile;
    }

    /// <summary>
    /// The same map after some container keys have been renamed. Rebuilding from the roots
    /// would leave every already-indexed file pointing at a key that no longer exists, so
    /// the existing assignments are rewritten instead.
    /// </summary>
    internal ContainerMap Rewrite(IReadOnlyDictionary<string, string> keyRewrites)
    {
        string Rewrite(string key) => keyRewrites.TryGetValue(key, out var rewritten) ? rewritten : key;

        // Roots stay as they were and only keys change, so scan order and file assignments keep
        // lining up. A key with no rewrite entry is kept unchanged.
        return new ContainerMap(
            _keys.Select(Rewrite).ToArray(),
            _rootsNormalized,
            _byFile.ToDictionary(kv => kv.Key, kv => Rewrite(kv.Value), NorlaRix.Core.Common.PathPolicy.Comparer));
    }

    /// <summary>How many files this map knows.</summary>
    public int FileCount => _byFile.Count;

    /// <summary>Files per container key, for the overview.</summary>
    public IReadOnlyDictionary<string, int> Counts =>
        _byFile.Values.GroupBy(v => v, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

    /// <summary>The container key a repository-relative path belongs to.</summary>
    public string Assign(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return "<repo-root>";
        }

        var normalized = SafeNormalize(filePath);
        if (normalized.Length == 0)
        {
            return "<repo-root>";
        }

        // A path that was not indexed falls back to the scan, so files added after build still get
        // their deepest root.
        return _byFile.TryGetValue(normalized, out var key) ? key : ResolveByScan(normalized);
    }

    /// <summary>
    /// Partitions one repository's facts by container. The union of every container's
    /// facts equals the input exactly.
    /// </summary>
    public IReadOnlyDictionary<string, AstFacts> Split(AstFacts facts)
    {
        var types = new Dictionary<string, List<TypeShape>>(StringComparer.Ordinal);
        var calls = new Dictionary<string, List<CallFact>>(StringComparer.Ordinal);
        var files = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        foreach (var type in facts.Types)
        {
            Add(types, Assign(type.FilePath), type);
        }

        foreach (var call in facts.CallSites)
        {
            Add(calls, Assign(call.FilePath), call);
        }

        foreach (var file in facts.Files)
        {
            Add(files, Assign(file), file);
        }

        // Only keys that received at least one type, call or file appear. Empty facts give an
        // empty dictionary, and a container that owns nothing has no entry.
        var keys = types.Keys.Concat(calls.Keys).Concat(files.Keys).Distinct(StringComparer.Ordinal);
        return keys.ToDictionary(
            k => k,
            k => new AstFacts(
                types.GetValueOrDefault(k) ?? new List<TypeShape>(),
                calls.GetValueOrDefault(k) ?? new List<CallFact>())
            {
                Files = files.GetValueOrDefault(k) ?? new List<string>()
            },
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the first hit, which relies on the longest-first order set in the constructor.
    /// </summary>
    private string ResolveByScan(string normalizedPath)
    {
        for (var i = 0; i < _rootsNormalized.Length; i++)
        {
            if (NorlaRix.Core.Common.PathPolicy.Contains(_rootsNormalized[i], normalizedPath))
            {
                return _keys[i];
            }
        }

        return "<repo-root>";
    }

    private static string SafeNormalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return NorlaRix.Core.Common.PathPolicy.Normalize(path);
        }
        catch
        {
            return string.Empty;
        }
    }

    internal static void Add<T>(Dictionary<string, List<T>> into, string key, T value)
    {
        if (!into.TryGetValue(key, out var bucket))
        {
            into[key] = bucket = [];
        }

        bucket.Add(value);
    }
}
