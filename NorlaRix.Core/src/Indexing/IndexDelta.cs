namespace NorlaRix.Core.Indexing;

/// <summary>
/// What changed between two captured blueprints - the paths added, removed, and modified, and the callables
/// and connections gained or lost.
///
/// Produced by <see cref="IIndexDiffService"/> by comparing the blueprints persisted by consecutive successful
/// scans, so it describes what a single update actually did to the index rather than re-reporting the whole
/// tree. A blueprint is a complete description of one run, so the diff is a straightforward set comparison -
/// no event log is needed to reconstruct it later.
/// </summary>
public sealed record IndexDelta
{
    /// <summary>Paths present in the newer scan but not the older one. Sorted by normalized path, ordinal.</summary>
    public IReadOnlyList<string> FilesAdded { get; init; } = Array.Empty<string>();

    /// <summary>Paths present in the older scan but not the newer one. Sorted by normalized path, ordinal.</summary>
    public IReadOnlyList<string> FilesRemoved { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Paths present in both, but whose last-write time or size differs - i.e. re-parsed on this update.
    /// Sorted by normalized path, ordinal.
    /// </summary>
    public IReadOnlyList<string> FilesModified { get; init; } = Array.Empty<string>();

    /// <summary>Callables present in the newer scan but not the older one, as the diff key returned by <see cref="CallableKey"/>.</summary>
    public IReadOnlyList<string> CallablesAdded { get; init; } = Array.Empty<string>();

    /// <summary>Callables present in the older scan but not the newer one, as the diff key returned by <see cref="CallableKey"/>.</summary>
    public IReadOnlyList<string> CallablesRemoved { get; init; } = Array.Empty<string>();

    /// <summary>Count of connections present in the newer scan but not the older one.</summary>
    public int ConnectionsAdded { get; init; }

    /// <summary>Count of connections present in the older scan but not the newer one.</summary>
    public int ConnectionsRemoved { get; init; }

    /// <summary>
    /// True when no older successful scan existed to compare against - either no scan has ever succeeded, or
    /// the immediately preceding successful scan captured no files (unparseable, or an aborted run). In either
    /// case this scan's whole content is reported as added, and there is nothing to count as a modification.
    /// </summary>
    public bool IsFirstScan { get; init; }

    /// <summary>
    /// Count of files present in both scans but not parsed in either - the indexing handlers' accepted set
    /// grew or shrank between them. Unlike <see cref="FilesModified"/>, this never becomes a
    /// modified/added/removed row, and the aggregate counts above exclude these files too; they instead surface
    /// as an "N files not comparable" note.
    /// </summary>
    public int FilesNotComparable { get; init; }

    /// <summary>Files added plus removed plus modified - the total number of file paths this update touched.</summary>
    public int FileChangeCount => FilesAdded.Count + FilesRemoved.Count + FilesModified.Count;

    /// <summary>Callables added plus removed.</summary>
    public int CallableChangeCount => CallablesAdded.Count + CallablesRemoved.Count;

    /// <summary>Connections added plus removed.</summary>
    public int ConnectionChangeCount => ConnectionsAdded + ConnectionsRemoved;

    /// <summary>True when nothing changed at all. A no-op re-scan produces this.</summary>
    public bool IsEmpty => FileChangeCount == 0 && CallableChangeCount == 0 && ConnectionChangeCount == 0;

    /// <summary>No change at all.</summary>
    public static readonly IndexDelta Empty = new();
}
