using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Relationships.Graph;

/// <summary>
/// <para>Assigns each file in a container to exactly one directory bucket: the deepest root that contains it, tie-broken on root path asc.</para>
/// <para>A pure interpreter over the container roots it is given — no paths are guessed
/// here.</para>
/// </summary>
internal sealed class FileBuckets
{
    /// <summary>Shared empty.</summary>
    public static readonly FileBuckets Empty = new(new Dictionary<string, string>(System.StringComparer.Ordinal), System.Array.Empty<string>());

    /// <summary>
    /// Keyed by the raw path exactly as the caller passed it, under idComparer, not by the
    /// normalised form.
    /// </summary>
    private readonly Dictionary<string, string> _byRawPath;

    private FileBuckets(Dictionary<string, string> byRawPath, IReadOnlyList<string> keys)
    {
        _byRawPath = byRawPath;
        Keys = keys;
    }

    /// <summary>The key of every usable root, in key-asc order. <see cref="Count"/> is its size.</summary>
    public IReadOnlyList<string> Keys { get; }

    /// <summary>How many bucket keys there are</summary>
    public int Count => Keys.Count;

    /// <summary>The bucket key for a file path (exactly as it appears in <c>Symbol.FilePath</c>), or <see langword="null"/> when
    /// the path isn't in any container root.</summary>
    public string? AppOf(string path) => !string.IsNullOrEmpty(path) && _byRawPath.TryGetValue(path, out var app) ? app : null;

    /// <summary>
    /// Builds the assignment for a container's files. <paramref name="containers"/> are the containers whose roots form the buckets;
    /// <paramref name="paths"/> is the set of <c>Symbol.FilePath</c> values to classify — duplicates are fine, they just collapse to
    /// one bucket. <paramref name="idComparer"/> keys the result, so the same raw path read on a case-insensitive volume still resolves to one bucket.
    /// Buckets are the roots that normalise; with fewer than two containers there is nothing to bucket, so this returns <see cref="Empty"/>.
    /// </summary>
    public static FileBuckets Build(IReadOnlyList<Stacks.Containers.Container> containers, IEnumerable<string> paths, System.StringComparer idComparer)
    {
        // A single container would claim every file, so a bucket split gives no information below
        // two containers.
        if (containers == null || containers.Count < 2)
        {
            return Empty;
        }

        // Usable roots, deepest first; ties by root path asc so equal-depth (disjoint) roots resolve deterministically. A root that fails to normalise is dropped — it owns nothing.
        var roots = containers
            .Select(c => (Key: c.Key, Norm: SafeNormalize(c.Root)))
            .Where(r => r.Norm.Length > 0)
            .OrderByDescending(r => r.Norm.Length)
            .ThenBy(r => r.Norm, System.StringComparer.Ordinal)
            .ToList();
        // Every root failed to normalise, so no file could be placed in a bucket.
        if (roots.Count == 0)
        {
            return Empty;
        }

        var byRaw = new Dictionary<string, string>(idComparer);
        // The first spelling of a path decides its bucket; a later entry that idComparer treats as
        // equal is skipped.
        foreach (var raw in paths)
        {
            // Skip blanks and paths already claimed, so a path is claimed by exactly one bucket (also dedupes)
            if (string.IsNullOrEmpty(raw) || byRaw.ContainsKey(raw))
            {
                continue;
            }
            // Containment is tested on normalised forms, while the raw string stays the key AppOf
            // looks up.
            var norm = SafeNormalize(raw);
            if (norm.Length == 0)
            {
                continue;
            }
            // Roots are sorted deepest first, so the first match is the most specific. For
            // example, with roots "a" and "a/b", "a/b/c.cs" goes to "a/b" and "a/x.cs" goes to
            // "a".
            foreach (var root in roots)
            {
                if (Common.PathPolicy.Contains(root.Norm, norm))
                {
                    // A path that no root contains gets no entry, and AppOf returns null for it.
                    byRaw[raw] = root.Key;
                    break;
                }
            }
        }

        // Keys of all usable roots in key-asc order
        return new FileBuckets(byRaw, roots.Select(r => r.Key).OrderBy(k => k, System.StringComparer.Ordinal).ToList());
    }

    // Never throws: a caller handing malformed Symbol.FilePath data must not take the scan down on a classification
    // aid.
    private static string SafeNormalize(string path)
    {
        // Blank input maps to empty, which every caller treats as "drop this one".
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Common.PathPolicy.Normalize(path);
        }
        catch
        {
            return string.Empty;
        }
    }
}
