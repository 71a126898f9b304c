namespace NorlaRix.Core.Models;

/// <summary>Per-file metadata row (spec Data Model: <c>files</c>).</summary>
public sealed record IndexedFile
{
    /// <summary>
    /// Record equality covers every property, so two rows for one path differ when any count, time
    /// or hash differs.
    /// </summary>
    public required string FilePath { get; init; }
    public required string Language { get; init; }
    /// <summary>
    /// Counts default to zero and are not checked against any list here, so a row built without
    /// them reads as a file where nothing was found.
    /// </summary>
    public int SymbolCount { get; init; }
    public int ReferenceCount { get; init; }
    /// <summary>
    /// Required with no default, so no row can be built without an index time.
    /// </summary>
    public required DateTimeOffset LastIndexedUtc { get; init; }

    /// <summary>
    /// Content-addressing key (hex SHA-256 of the source + indexing version + grammar ABI);
    /// the semantic-cache invalidation signal. Empty when unknown (e.g. a result page not
    /// sourced from the index).
    /// </summary>
    public string ContentHash { get; init; } = string.Empty;
}

/// <summary>Progress report for a running index operation.</summary>
public readonly record struct IndexProgress(int FilesDone, int FilesTotal, string CurrentFile);

/// <summary>Counts for a repository (files / symbols / references).</summary>
public readonly record struct IndexSummary(int Files, int Symbols, int References);

/// <summary>
/// Result of opening a repository index for a directory — the spec's
/// <c>{summary, from_cache}</c> element (<c>006</c>, <c>007</c>).
/// </summary>
/// <param name="Summary">Collection summary (files / symbols / references).</param>
/// <param name="FromCache">
/// <c>true</c> when a persisted index was found and reused; <c>false</c> on a first
/// project entry that built the index from scratch.
/// </param>
public readonly record struct OpenOutcome(IndexSummary Summary, bool FromCache);

/// <summary>Aggregate index statistics surfaced by the <c>stats</c> tool (<c>008</c>).</summary>
public readonly record struct IndexStats(int Files, int Symbols, int References);

/// <summary>
/// An editor detected on this machine — a "smart" integration from the spec list
/// (Rider / VS Code / Cursor / VS). Process spawning lives in the UI shell; Core owns
/// the detection seam and the editor identifiers it resolves ids to.
/// </summary>
public sealed record InstalledEditor(string Id, string Name, string ExecutablePath);
