using System.Security.Cryptography;
using System.Text;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using Microsoft.Data.Sqlite;

namespace NorlaRix.Core.Storage;

/// <summary>One scanned index and whether the project registry currently names it 
/// (protected).</summary>
/// <param name="Path">Full path to the index file.</param>
/// <param name="Bytes">File length, for the freed-space report.</param>
/// <param name="LastUsedUtc">Last-use time — last-write, which the reads keep fresh.</param>
/// <param name="Protected">The project registry names this index; such files are
/// never removed.</param>
public sealed record IndexFileInfo(
    string Path,
    long Bytes,
    DateTimeOffset LastUsedUtc,
    bool Protected);

/// <summary>
/// Outcome of an index sweep: what would go (dry run) or went, and what is
/// left and why — the user's answer to "what is this and why do I have it".
/// </summary>
public sealed record IndexSweepReport
{
    /// <summary>Index files the sweep removed (or would remove under a dry run).</summary>
    public IReadOnlyList<IndexFileInfo> Removed { get; init; } = Array.Empty<IndexFileInfo>();

    /// <summary>Index files the sweep left in place: protected ones and any
    /// not yet unused long enough.</summary>
    public IReadOnlyList<IndexFileInfo> Kept { get; init; } = Array.Empty<IndexFileInfo>();

    /// <summary>
    /// Diff-cache entries removed in this pass.
    /// </summary>
    public int DiffCachesRemoved { get; init; }

    /// <summary>Bytes of the diff caches removed — also counted in
    /// <see cref="BytesRemoved"/>.</summary>
    public long DiffBytesRemoved { get; init; }

    /// <summary>Total bytes of the files removed: index files plus the diff caches.</summary>
    public long BytesRemoved => Removed.Sum(r => r.Bytes) + DiffBytesRemoved;

    /// <summary>Total bytes of the files kept in place.</summary>
    public long BytesKept => Kept.Sum(k => k.Bytes);

    /// <summary>Files the sweep wanted to remove but could not (locked).</summary>
    public int CouldNotDelete { get; init; }

    /// <summary>The empty outcome.</summary>
    public static readonly IndexSweepReport Empty = new();
}

/// <summary>
/// Size and age maintenance for index.db files: a sweep that removes every
/// unprotected index unused for the window, enforced by the shell at most
/// once a day, on demand, and sweeping a project's index away on forget.
/// </summary>
public static class IndexMaintenance
{
    /// <summary>The age window: an index unused this long is removed by a sweep.</summary>
    public const int UnusedDays = 14;

    /// <summary>
    /// Diff caches share the repository index window: 14 days. A removed
    /// cache is recomputed and rewritten on the next list.
    /// </summary>
    public const int DiffCacheDays = UnusedDays;

    /// <summary>
    /// Marks an index used: bumps its last-write time (the value lists read
    /// as last-used). Reads call this after confirming the index has
    /// indexed files, so failed first indexings age out.
    /// </summary>
    /// <param name="storePath">Path of the index.db just read.</param>
    public static void Touch(string storePath)
    {
        // Each failure is swallowed here, so a read that has already succeeded still returns even
        // if the file vanished or is locked.
        try
        {
            if (File.Exists(storePath))
                File.SetLastWriteTimeUtc(storePath, DateTime.UtcNow);
        }
        catch { /* best effort: maintenance never breaks a read */ }
    }

    /// <summary>
    /// Removes a project's index file(s) (its own plus any pattern-case
    /// indexes) — the side effect of forgetting the project. Locked files
    /// are left; age-based sweeping collects them later.
    /// </summary>
    /// <param name="repositoryPath">Path of the (forgotten) repository.</param>
    public static void Forget(string repositoryPath)
    {
        // Each of the three steps has its own try, so a failure in one never skips the others.
        try { DeleteIndex(AppPaths.IndexFileForRepository(repositoryPath)); }
        catch { /* best effort */ }

        try
        {
            // Pattern-case indexes for this repository, on any branch.
            string prefix = AppPaths.BranchIndexPrefixFor(repositoryPath);
            // Top-directory enumeration, so only files directly in IndexRoot that start with this
            // repository's prefix are removed.
            foreach (string file in Directory.EnumerateFiles(AppPaths.IndexRoot, prefix + "*.db"))
                DeleteIndex(file);
        }
        catch { /* best effort */ }

        try
        {
            // Diff caches for this repository, whatever comparison they hold.
            if (!Directory.Exists(AppPaths.DiffIndexRoot)) return;
            string prefix = DiffPrefixFor(repositoryPath);
            foreach (string file in Directory.EnumerateFiles(AppPaths.DiffIndexRoot, prefix + "*.db"))
                DeleteIndex(file);
        }
        catch { /* best effort */ }
    }

    /// <summary>Prefix shared by all diff caches of a repository — the first 12 hex of
    /// the SHA-1 of its normalized path.</summary>
    /// <param name="repositoryPath">Path of the repository.</param>
    /// <returns>The lowercase hex prefix, with its trailing '-'.</returns>
    private static string DiffPrefixFor(string repositoryPath)
    {
        // The path is normalized first so that differently written forms of the same repository
        // give the same prefix.
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(PathPolicy.Normalize(repositoryPath)));
        // ToHexString gives uppercase, so the prefix is lowered. Twelve hex characters are the
        // first 6 hash bytes, giving a shape like "0a1b2c3d4e5f-".
        return Convert.ToHexString(hash)[..12].ToLowerInvariant() + "-";
    }

    /// <summary>
    /// Removes every unprotected index unused for over <see cref="UnusedDays"/>
    /// and reports what the request targeted. <paramref name="dryRun"/>
    /// reports the same without deleting. Never throws: maintenance failure
    /// must not break the request already being served.
    /// </summary>
    /// <param name="protectedPaths">Paths of indexes to keep unconditionally —
    /// the registry's closure of opened projects.</param>
    /// <param name="dryRun">Report without deleting anything.</param>
    /// <param name="nowUtc">The clock to age against; the current time when null.</param>
    /// <returns>The targeted and the kept indexes with sizes and reasons;
    /// <see cref="IndexSweepReport.Empty"/> when maintenance itself failed.</returns>
    public static IndexSweepReport Sweep(IEnumerable<string> protectedPaths, bool dryRun, DateTimeOffset? nowUtc = null)
    {
        // An omitted clock means now; a test can pass a fixed instant to age files
        // deterministically.
        try { return SweepCore(protectedPaths, dryRun, nowUtc ?? DateTimeOffset.UtcNow); }
        catch { return IndexSweepReport.Empty; }
    }

    private static IndexSweepReport SweepCore(IEnumerable<string> protectedPaths, bool dryRun, DateTimeOffset now)
    {
        // Only file names are compared, case-insensitively, since every scanned file lies directly
        // in IndexRoot.
        var protectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string p in protectedPaths)
        {
            try { protectedNames.Add(Path.GetFileName(AppPaths.IndexFileForRepository(p))); }
            catch { /* unnameable path: nothing to protect under it */ }
        }

        var removed = new List<IndexFileInfo>();
        var kept = new List<IndexFileInfo>();
        int couldNotDelete = 0;

        if (Directory.Exists(AppPaths.IndexRoot))
        {
            foreach (string file in Directory.EnumerateFiles(AppPaths.IndexRoot, "*.db"))
            {
                // A file that cannot be read or has vanished is counted as not deleted, and the
                // scan moves on to the next one.
                try
                {
                    string name = Path.GetFileName(file);
                    var info = new FileInfo(file);
                    // Offset zero matches the Utc kind of LastWriteTimeUtc; a mismatching offset
                    // would make the constructor throw.
                    var lastUsed = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
                    bool isProtected = protectedNames.Contains(name);
                    var entry = new IndexFileInfo(file, info.Length, lastUsed, isProtected);

                    // TotalDays is fractional, so a file exactly 14.0 days old is kept and one
                    // 14.5 days old is removed.
                    if (isProtected || (now - lastUsed).TotalDays <= UnusedDays)
                    {
                        kept.Add(entry);
                        continue;
                    }

                    // Under a dry run the short-circuit skips DeleteIndex, so nothing is touched
                    // but the entry is still reported as removed.
                    if (dryRun || DeleteIndex(file))
                        removed.Add(entry);
                    else
                    {
                        couldNotDelete++;
                        kept.Add(entry); // still there — reported as kept, with its reason
                    }
                }
                catch { couldNotDelete++; /* locked or vanished */ }
            }
        }

        // Diff caches are swept even when IndexRoot does not exist.
        var (diffRemoved, diffBytes) = SweepDiffCache(dryRun, now);

        return new IndexSweepReport
        {
            Removed = removed,
            Kept = kept,
            DiffCachesRemoved = diffRemoved,
            DiffBytesRemoved = diffBytes,
            CouldNotDelete = couldNotDelete,
        };
    }

    /// <summary>
    /// Ages diff caches by last-write time beyond <see cref="DiffCacheDays"/>.
    /// No registry protection applies: a needed cache is recomputed on the
    /// next list. The best-effort no-throw contract is shared (Sweep wraps this).
    /// </summary>
    /// <returns>The diff caches removed and the bytes they held.</returns>
    private static (int Removed, long Bytes) SweepDiffCache(bool dryRun, DateTimeOffset now)
    {
        if (!Directory.Exists(AppPaths.DiffIndexRoot)) return (0, 0);
        int removed = 0;
        long bytes = 0;
        foreach (string file in Directory.EnumerateFiles(AppPaths.DiffIndexRoot, "*.db"))
        {
            try
            {
                var info = new FileInfo(file);
                var lastUsed = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
                // This uses the same inclusive bound as the index sweep: a cache 14.0 days old
                // stays.
                if ((now - lastUsed).TotalDays <= DiffCacheDays) continue;
                // The length is read before the delete so the freed bytes can still be counted
                // afterwards.
                long length = info.Length;
                if (dryRun || DeleteIndex(file))
                {
                    removed++;
                    bytes += length;
                }
            }
            catch { /* best effort */ }
        }
        return (removed, bytes);
    }

    /// <summary>
    /// Deletes an index file together with its WAL companions (journal mode is
    /// WAL), clearing the connection pool first so the locks are released.
    /// </summary>
    /// <param name="path">Path of the index.db.</param>
    /// <returns>True when no file failed to delete (each absent or deleted).</returns>
    private static bool DeleteIndex(string path)
    {
        // Release pooled connections' locks, then remove file and companions.
        try { SqliteConnection.ClearPool(new SqliteConnection("Data Source=" + path)); }
        catch { /* still attempt the file ops */ }

        bool allGone = true;
        // The bare file comes first, then its WAL and shared-memory companions. Every suffix is
        // tried even after one fails.
        foreach (string suffix in new[] { "", "-wal", "-shm" })
        {
            try
            {
                string f = path + suffix;
                if (File.Exists(f)) File.Delete(f);
            }
            catch { allGone = false; }
        }
        // False if any one of the three files is still present.
        return allGone;
    }
}
