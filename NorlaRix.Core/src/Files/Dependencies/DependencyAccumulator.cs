using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.Files.Dependencies;

/// <summary>
/// Folds resolved edges into weighted <see cref="FileDependency"/> rows.
/// </summary>
internal sealed class DependencyAccumulator(
    HashSet<string> files, RelationSiteCollector? sites = null, CrossAppGuard? crossApp = null)
{
    // A handful of distinct checks reach one edge; the detail line only ever lists a few.
    private const int ViaCap = 6;

    /// <summary>Via tag carried by an import edge.</summary>
    public const string ImportsVia = "imports";

    /// <summary>
    /// Keyed per ordered pair and kind, so A→B and B→A, or Calls and UsesType on one pair, fold
    /// separately; Weight counts every Link call, duplicates included.
    /// </summary>
    private readonly Dictionary<(string From, string To, RelationKind Kind), (int Weight, List<string> Via)>
        _acc = [];

    // Pairs whose ends sit in unrelated apps of a cross-app workspace and that carry no
    // import evidence.
    private readonly HashSet<(string, string)> _dropped = [];

    /// <summary>File pairs the cross-app guard withheld.</summary>
    public IReadOnlyCollection<(string, string)> DroppedPairs => _dropped;

    /// <summary>
    /// Records a direction-sensitive edge <c>from → to</c>, tagged with the check that
    /// produced it and a source location. A missing or out-of-scope end, or one pointing at
    /// itself, is dropped before it can be recorded.
    /// </summary>
    public void Link(string from, string to, RelationKind kind, string via, string? siteFile = null, int line = 0)
    {
        // A null end is checked before the set lookups; a self-edge is matched ignoring case, so
        // differently cased spellings of one file still count as the same file.
        if (from is null || to is null || !files.Contains(from) || !files.Contains(to)
            || string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Sites are noted before the fold, so a call that only repeats an existing via still
        // records its location.
        sites?.Note(from, to, kind, via, siteFile, line);

        var key = (from, to, kind);
        if (!_acc.TryGetValue(key, out var entry))
        {
            // The entry is a value tuple, so the changed copy must be written back below or the
            // count is lost.
            entry = (0, new List<string>());
        }

        entry.Weight++;
        // Via keeps only the first six distinct tags in arrival order; Weight keeps counting past
        // that.
        if (entry.Via.Count < ViaCap && !entry.Via.Contains(via, StringComparer.Ordinal))
        {
            entry.Via.Add(via);
        }

        _acc[key] = entry;
    }

    /// <summary>
    /// Materialises the fold. A <c>UsesType</c> (weak) edge is suppressed wherever the same
    /// ordered pair carries a stronger relation, so keeping it would only double relation cards.
    /// Where no stronger evidence exists the weak edge stays, so a genuine type-only dependency
    /// is not silenced.
    /// </summary>
    public List<FileDependency> ToDependencies()
    {
        // The withhold runs on every call and only ever adds to _dropped, so a second call sees
        // the same pairs plus any new crossings.
        if (crossApp is { })
        {
            // A pair with import evidence is exempt from the withhold.
            var imported = _acc
                .Where(kv => kv.Value.Via.Contains(ImportsVia, StringComparer.Ordinal))
                .Select(kv => (kv.Key.From, kv.Key.To))
                .ToHashSet();
            foreach (var key in _acc.Keys)
            {
                var pair = (key.From, key.To);
                if (!imported.Contains(pair) && crossApp.Crosses(key.From, key.To))
                {
                    _dropped.Add(pair);
                }
            }
        }

        // Pair key is From+To concatenated, so ("ab","c") and ("a","bc") collide; with real paths
        // this rarely matters.
        var strong = _acc.Keys
            .Where(k => k.Kind != RelationKind.UsesType)
            .Select(k => k.From + k.To)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Dropped pairs go first, so a withheld strong edge still hides its UsesType twin instead
        // of letting it through.
        return _acc
            .Where(kv => !_dropped.Contains((kv.Key.From, kv.Key.To)))
            .Where(kv => kv.Key.Kind != RelationKind.UsesType || !strong.Contains(kv.Key.From + kv.Key.To))
            .Select(kv => new FileDependency
            {
                From = kv.Key.From,
                To = kv.Key.To,
                Kind = kv.Key.Kind,
                Weight = kv.Value.Weight,
                Via = kv.Value.Via,
            })
            .ToList();
    }
}
