using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Indexing;

/// <summary>
/// Builds an <see cref="IndexDelta"/> between two index states. The caller snapshots the "before" state, runs an
/// <see cref="IndexCoordinator"/> scan, then asks for the delta.
/// <para>
/// The snapshot copies only the *names and hashes* already in memory, never the symbol bodies, so taking one is cheap.
/// Diffing reads the live store's files and symbol names, so it works against any <see cref="ISymbolStore"/>.
/// Modified files are detected by comparing the store's <see cref="IndexedFile.ContentHash"/> with the pre-scan value.
/// </para>
/// </summary>
public static class IndexDeltaBuilder
{
    public sealed record Snapshot
    {
        /// <summary>A snapshot of an empty/absent "before" state.</summary>
        public static readonly Snapshot Empty = new();

        /// <summary>
        /// Paths compare case-insensitively, so "Src/A.cs" and "src/a.cs" are one file, while
        /// callable names compare case-sensitively.
        /// </summary>
        public IReadOnlyDictionary<string, string> FileHashes { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlySet<string> Callables { get; init; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True when nothing was recorded — no file was indexed when this snapshot was taken.</summary>
        public bool IsEmpty => FileHashes.Count == 0;
    }

    public static Snapshot Capture(ISymbolStore store)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Indexer assignment, not Add: paths equal ignoring case collapse to one entry and the
        // last one read wins, instead of throwing on a duplicate key.
        foreach (var f in store.GetFiles())
            hashes[f.FilePath] = f.ContentHash;
        var callables = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in store.AllSymbols())
            if (SymbolKindRules.IsCallable(s.Kind))
                callables.Add(s.FullName);
        return new Snapshot { FileHashes = hashes, Callables = callables };
    }

    /// <summary>
    /// Files and callables come from the store, but connection counts come from the caller and only
    /// their difference is kept.
    /// </summary>
    public static IndexDelta Build(Snapshot before, ISymbolStore after, int connectionsBefore, int connectionsAfter)
    {
        // No usable baseline (nothing had been indexed when the scan started): everything in it is new, so the delta
        // is simply not computed.
        if (before.IsEmpty)
            return IndexDelta.Empty with { IsFirstScan = true };

        var nowHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in after.GetFiles())
            nowHashes[f.FilePath] = f.ContentHash;

        // Sorting keeps the delta's lists in a stable order whatever order the store enumerates
        // in.
        var added = nowHashes.Keys.Where(p => !before.FileHashes.ContainsKey(p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        var removed = before.FileHashes.Keys.Where(p => !nowHashes.ContainsKey(p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        var modified = new List<string>();
        int notComparable = 0;
        foreach (var (path, hash) in nowHashes)
        {
            if (!before.FileHashes.TryGetValue(path, out var previous))
                continue;                                   // brand new — already counted in `added`
            // An empty hash on either side leaves nothing to compare, so the file counts as
            // neither modified nor unchanged.
            if (previous.Length == 0 || hash.Length == 0)
            {
                notComparable++;                            // one side has no hash recorded
                continue;
            }
            if (!string.Equals(previous, hash, StringComparison.Ordinal))
                modified.Add(path);
        }
        modified.Sort(StringComparer.OrdinalIgnoreCase);

        // Symbol set difference over callables. Overloads collapse to one FullName, and a symbol only counts as added
        // when its FullName was absent before — so a change that only moves a declaration's line range shows up as a
        // *modified file*, not as a removal plus an addition.
        var nowCallables = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in after.AllSymbols())
            if (SymbolKindRules.IsCallable(s.Kind))
                nowCallables.Add(s.FullName);

        var callablesAdded = nowCallables.Except(before.Callables, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var callablesRemoved = before.Callables.Except(nowCallables, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();

        // Connections are net counts only: 10 before and 7 after gives 0 added and 3 removed, and
        // equal numbers added and removed cancel to 0 on both.
        return new IndexDelta
        {
            FilesAdded = added,
            FilesRemoved = removed,
            FilesModified = modified,
            CallablesAdded = callablesAdded,
            CallablesRemoved = callablesRemoved,
            ConnectionsAdded = Math.Max(0, connectionsAfter - connectionsBefore),
            ConnectionsRemoved = Math.Max(0, connectionsBefore - connectionsAfter),
            FilesNotComparable = notComparable,
        };
    }
}
