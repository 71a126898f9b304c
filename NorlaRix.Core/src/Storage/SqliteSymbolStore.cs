/*
 * Stores code symbols, references and per-file index records in a SQLite database and answers
 * lookups over them. The constructor opens one connection, turns on WAL and a busy wait, creates
 * the tables and indexes, then adds any columns an older database lacks. Writes go through
 * ReplaceFile, which in one transaction deletes a file's rows and re-inserts its symbols,
 * references and file record. Public reads and writes take one lock object around the shared
 * connection and map rows back to models. A full rebuild fills a separate sidecar store, and its
 * Commit copies those rows into the live database in one immediate transaction and then deletes
 * the sidecar files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using Microsoft.Data.Sqlite;

namespace NorlaRix.Core.Storage;

/// <summary>SQLite-backed index (<c>.mycontext/index.db</c>).</summary>
public sealed class SqliteSymbolStore : ISymbolStore, IDisposable
{
    /// <summary>
    /// Opened once in the constructor and shared by every method until Dispose; public members
    /// reach it only while holding _gate.
    /// </summary>
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Serializes use of _conn across threads, so a ReplaceFile transaction never interleaves with
    /// a read or another write on the same connection.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Path to the database file.</summary>
    public string Location { get; }

    /// <summary>Opens (or creates) the symbol database at <paramref name="databasePath"/>.</summary>
    public SqliteSymbolStore(string databasePath)
    {
        // Kept because BeginRebuild derives the sidecar path from it.
        Location = databasePath;
        // For a bare file name such as "index.db" the directory part is empty, so nothing is
        // created and the current directory is used.
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        _conn = new SqliteConnection($"Data Source={databasePath}");
        _conn.Open();
        // journal_mode and busy_timeout are per-database / per-connection (not server-wide);
        // default SQLite lock waits are zero, so both the MCP server and `mch watch`
        // need their own busy wait or writes fail with "database is locked".
        Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=15000;");
        // InitSchema must run first: CREATE TABLE IF NOT EXISTS leaves an older table unchanged,
        // and EnsureColumns then adds whatever columns that table lacks.
        InitSchema();
        EnsureColumns();
    }

    /// <summary>
    /// Creates the three tables and five indexes when they are absent. The indexes back the WHERE
    /// clauses of the name, file and caller lookups, as well as the per-file delete in
    /// DeleteForFile.
    /// </summary>
    private void InitSchema()
    {
        Execute("""
CREATE TABLE IF NOT EXISTS files (
    path TEXT PRIMARY KEY,
    language TEXT NOT NULL,
    symbol_count INTEGER NOT NULL,
    reference_count INTEGER NOT NULL,
    last_indexed_utc TEXT NOT NULL,
    content_hash TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS symbols (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    full_name TEXT NOT NULL,
    kind INTEGER NOT NULL,
    container_full_name TEXT,
    file_path TEXT NOT NULL,
    start_line INTEGER NOT NULL,
    end_line INTEGER NOT NULL,
    signature TEXT NOT NULL,
    language TEXT NOT NULL,
    annotations TEXT NOT NULL DEFAULT '',
    base_types TEXT NOT NULL DEFAULT '',
    used_types TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS refs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    target_name TEXT NOT NULL,
    file_path TEXT NOT NULL,
    line INTEGER NOT NULL,
    from_symbol_full_name TEXT,
    snippet TEXT NOT NULL,
    conditions TEXT NOT NULL DEFAULT '[]',
    receiver_kind INTEGER NOT NULL DEFAULT 0,
    receiver_type TEXT
);

CREATE INDEX IF NOT EXISTS idx_symbols_name ON symbols(name);
CREATE INDEX IF NOT EXISTS idx_symbols_file ON symbols(file_path);
CREATE INDEX IF NOT EXISTS idx_refs_target ON refs(target_name);
CREATE INDEX IF NOT EXISTS idx_refs_file ON refs(file_path);
CREATE INDEX IF NOT EXISTS idx_refs_from ON refs(from_symbol_full_name);
""");
    }

    /// <summary>
    /// Each check is independent, so running this on an up-to-date database changes nothing. The
    /// defaults match InitSchema, so old rows read back like new empty values: '' for the comma
    /// lists, '[]' for conditions and 0 for receiver_kind.
    /// </summary>
    private void EnsureColumns()
    {
        // Additive column migrations for databases that predate a column's existence.
        if (!ColumnExists("symbols", "annotations"))
            Execute("ALTER TABLE symbols ADD COLUMN annotations TEXT NOT NULL DEFAULT '';");
        if (!ColumnExists("symbols", "base_types"))
            Execute("ALTER TABLE symbols ADD COLUMN base_types TEXT NOT NULL DEFAULT '';");
        if (!ColumnExists("symbols", "used_types"))
            Execute("ALTER TABLE symbols ADD COLUMN used_types TEXT NOT NULL DEFAULT '';");
        if (!ColumnExists("refs", "conditions"))
            Execute("ALTER TABLE refs ADD COLUMN conditions TEXT NOT NULL DEFAULT '[]';");
        if (!ColumnExists("refs", "receiver_kind"))
            Execute("ALTER TABLE refs ADD COLUMN receiver_kind INTEGER NOT NULL DEFAULT 0;");
        if (!ColumnExists("refs", "receiver_type"))
            Execute("ALTER TABLE refs ADD COLUMN receiver_type TEXT;");
        if (!ColumnExists("files", "content_hash"))
            Execute("ALTER TABLE files ADD COLUMN content_hash TEXT NOT NULL DEFAULT '';");
    }

    /// <summary>Null-safe column read.</summary>
    private static string ReadOptionalString(SqliteDataReader r, string column)
    {
        // Scans the column names case-insensitively instead of calling GetOrdinal, so a missing
        // column gives an empty string instead of an exception; a NULL value also gives an empty
        // string.
        for (var i = 0; i < r.FieldCount; i++)
        {
            if (string.Equals(r.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                return r.IsDBNull(i) ? string.Empty : r.GetString(i);
        }
        return string.Empty;
    }

    private bool ColumnExists(string table, string column)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var r = cmd.ExecuteReader();
        var nameOrdinal = r.GetOrdinal("name");
        while (r.Read())
        {
            if (string.Equals(r.GetString(nameOrdinal), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Removes all stored symbols and references.</summary>
    internal void ClearAll()
    {
        lock (_gate)
        {
            // Empties all three tables under the lock and keeps the schema and indexes in place.
            Execute("DELETE FROM symbols; DELETE FROM refs; DELETE FROM files;");
        }
    }

    /// <inheritdoc />
    public void ReplaceFile(
        string filePath,
        string language,
        IReadOnlyList<CodeSymbol> symbols,
        IReadOnlyList<SymbolReference> references,
        string contentHash)
    {
        lock (_gate)
        {
            // If any step throws before Commit, disposing the transaction rolls it back, so the
            // file's previous rows stay. Other connections in WAL mode see either the old rows or
            // the new ones.
            using var tx = _conn.BeginTransaction();
            // Deleting first keeps a re-indexed file from gaining duplicate symbol and reference
            // rows.
            DeleteForFile(filePath, tx);
            InsertSymbols(filePath, symbols, tx);
            InsertReferences(references, tx);
            // The stored counts are the sizes of the lists passed in, so they match the rows just
            // inserted.
            UpsertFile(filePath, language, symbols.Count, references.Count, contentHash, tx);
            tx.Commit();
        }
    }

    /// <summary>
    /// One prepared command is reused for every row; only the parameter values change in each pass
    /// of the loop.
    /// </summary>
    private void InsertSymbols(string filePath, IReadOnlyList<CodeSymbol> symbols, SqliteTransaction tx)
    {
        // An empty list returns before any command is built, and the file record is still written
        // by UpsertFile.
        if (symbols.Count == 0)
            return;

        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO symbols (name, full_name, kind, container_full_name, file_path, start_line, end_line, signature, language, annotations, base_types, used_types)
VALUES ($name, $full, $kind, $container, $file, $start, $end, $sig, $lang, $ann, $bases, $uses);
""";
        var pName = AddParam(cmd, "$name");
        var pFull = AddParam(cmd, "$full");
        var pKind = AddParam(cmd, "$kind");
        var pContainer = AddParam(cmd, "$container");
        var pFile = AddParam(cmd, "$file");
        var pStart = AddParam(cmd, "$start");
        var pEnd = AddParam(cmd, "$end");
        var pSig = AddParam(cmd, "$sig");
        var pLang = AddParam(cmd, "$lang");
        var pAnn = AddParam(cmd, "$ann");
        var pBases = AddParam(cmd, "$bases");
        var pUses = AddParam(cmd, "$uses");

        foreach (var s in symbols)
        {
            pName.Value = s.Name;
            pFull.Value = s.FullName;
            pKind.Value = (int)s.Kind;
            // A null container is stored as SQL NULL, and ReadSymbol maps it back to null.
            pContainer.Value = s.ContainerFullName ?? (object)DBNull.Value;
            // The row's file_path comes from the symbol itself and not from the filePath argument,
            // and DeleteForFile later matches on that column.
            pFile.Value = s.FilePath;
            pStart.Value = s.StartLine;
            pEnd.Value = s.EndLine;
            pSig.Value = s.Signature;
            pLang.Value = s.Language;
            // Lists are joined with commas and ReadCsv splits on commas, dropping empty entries.
            // For example, ["A","B"] becomes "A,B" and reads back as ["A","B"], but an entry that
            // itself contains a comma reads back as two entries.
            pAnn.Value = s.Annotations.Count == 0 ? string.Empty : string.Join(",", s.Annotations);
            pBases.Value = s.BaseTypes.Count == 0 ? string.Empty : string.Join(",", s.BaseTypes);
            pUses.Value = s.UsedTypes.Count == 0 ? string.Empty : string.Join(",", s.UsedTypes);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Each row takes its file_path from the reference itself, and the same reused-command pattern
    /// as InsertSymbols applies.
    /// </summary>
    private void InsertReferences(IReadOnlyList<SymbolReference> references, SqliteTransaction tx)
    {
        if (references.Count == 0)
            return;

        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO refs (target_name, file_path, line, from_symbol_full_name, snippet, conditions, receiver_kind, receiver_type)
VALUES ($target, $file, $line, $from, $snippet, $cond, $rkind, $rtype);
""";
        var pTarget = AddParam(cmd, "$target");
        var pFile = AddParam(cmd, "$file");
        var pLine = AddParam(cmd, "$line");
        var pFrom = AddParam(cmd, "$from");
        var pSnippet = AddParam(cmd, "$snippet");
        var pCond = AddParam(cmd, "$cond");
        var pRKind = AddParam(cmd, "$rkind");
        var pRType = AddParam(cmd, "$rtype");

        foreach (var r in references)
        {
            pTarget.Value = r.TargetName;
            pFile.Value = r.FilePath;
            pLine.Value = r.Line;
            pFrom.Value = r.FromSymbolFullName ?? (object)DBNull.Value;
            pSnippet.Value = r.Snippet;
            // An empty list is stored as the literal "[]", the column default, which
            // ReadConditions returns without parsing. Otherwise the list is written as JSON with
            // ConditionJson.
            pCond.Value = r.Conditions.Count == 0 ? "[]" : JsonSerializer.Serialize(r.Conditions, ConditionJson);
            // Enums are stored as their integer values and cast back in ReadReference.
            pRKind.Value = (int)r.ReceiverKind;
            pRType.Value = r.ReceiverType ?? (object)DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The conflict clause updates the row in place for an existing path. Within ReplaceFile the
    /// row has just been deleted, so a plain insert normally happens.
    /// </summary>
    private void UpsertFile(
        string filePath,
        string language,
        int symbolCount,
        int refCount,
        string contentHash,
        SqliteTransaction tx)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO files (path, language, symbol_count, reference_count, last_indexed_utc, content_hash)
VALUES ($path, $lang, $sc, $rc, $ts, $hash)
ON CONFLICT(path) DO UPDATE SET
    language=excluded.language,
    symbol_count=excluded.symbol_count,
    reference_count=excluded.reference_count,
    last_indexed_utc=excluded.last_indexed_utc,
    content_hash=excluded.content_hash;
""";
        cmd.Parameters.AddWithValue("$path", filePath);
        cmd.Parameters.AddWithValue("$lang", language);
        cmd.Parameters.AddWithValue("$sc", symbolCount);
        cmd.Parameters.AddWithValue("$rc", refCount);
        // The round-trip "o" format keeps the offset, and GetFiles reads it back with
        // DateTimeOffset.Parse.
        cmd.Parameters.AddWithValue("$ts", DateTimeOffset.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$hash", contentHash);
        cmd.ExecuteNonQuery();
    }

    private void DeleteForFile(string filePath, SqliteTransaction tx)
    {
        using var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        // Three statements run in one command and share the single $p binding.
        cmd.CommandText = """
DELETE FROM symbols WHERE file_path=$p; DELETE FROM refs WHERE file_path=$p; DELETE FROM files WHERE path=$p;
""";
        cmd.Parameters.AddWithValue("$p", filePath);
        cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public IReadOnlyList<CodeSymbol> FindDefinitions(string name, int limit = 50) =>
        QuerySymbols(
            "SELECT * FROM symbols WHERE name=$n COLLATE NOCASE ORDER BY kind, full_name LIMIT $l;",
            ("$n", name), ("$l", limit));

    /// <inheritdoc />
    public IReadOnlyList<CodeSymbol> SearchSymbols(string fragment, int limit = 100) =>
        QuerySymbols(
            "SELECT s.* FROM symbols s LEFT JOIN (SELECT target_name, COUNT(*) AS c FROM refs GROUP BY target_name COLLATE NOCASE) rc " +
            "  ON rc.target_name = s.name COLLATE NOCASE " +
            "WHERE s.name LIKE $n COLLATE NOCASE OR s.full_name LIKE $n COLLATE NOCASE " +
            "ORDER BY COALESCE(rc.c, 0) DESC, s.name COLLATE NOCASE, s.kind LIMIT $l;",
            ("$n", "%" + fragment + "%"), ("$l", limit));

    /// <inheritdoc />
    public IReadOnlyList<CodeSymbol> SearchByKind(string fragment, IReadOnlyCollection<SymbolKind> kinds, int limit = 200)
    {
        // With no kinds given there is no filter, so the call falls back to SearchSymbols. That
        // method orders differently: names with the most references come first, counted
        // case-insensitively over refs.target_name, then by name and then by kind.
        if (kinds.Count == 0)
            return SearchSymbols(fragment, limit);

        // Kinds are written into the SQL as integers, so kinds whose values are 1 and 4 give IN
        // (1,4).
        var kindInts = string.Join(",", kinds.Select(k => (int)k));
        // The fragment is wrapped in % for a substring match. A % or _ inside the fragment also
        // acts as a LIKE wildcard.
        return QuerySymbols(
            "SELECT * FROM symbols WHERE (name LIKE $n COLLATE NOCASE OR full_name LIKE $n COLLATE NOCASE) " +
            $"AND kind IN ({kindInts}) ORDER BY name COLLATE NOCASE, full_name LIMIT $l;",
            ("$n", "%" + fragment + "%"), ("$l", limit));
    }

    /// <inheritdoc />
    public IReadOnlyList<CodeSymbol> SymbolsInFile(string filePath) =>
        QuerySymbols(
            "SELECT * FROM symbols WHERE file_path=$p ORDER BY start_line;",
            ("$p", filePath));

    /// <inheritdoc />
    public IReadOnlyList<SymbolReference> FindReferences(string name, int limit = 200) =>
        QueryReferences(
            "SELECT * FROM refs WHERE target_name=$n COLLATE NOCASE ORDER BY file_path, line LIMIT $l;",
            ("$n", name), ("$l", limit));

    /// <inheritdoc />
    public IReadOnlyList<CodeSymbol> AllSymbols() =>
        QuerySymbols("SELECT * FROM symbols ORDER BY id;");

    /// <inheritdoc />
    public IReadOnlyList<SymbolReference> AllReferences() =>
        QueryReferences("SELECT * FROM refs ORDER BY id;");

    /// <inheritdoc />
    public IReadOnlyList<SymbolReference> ReferencesFrom(string fromSymbolFullName) =>
        QueryReferences(
            "SELECT * FROM refs WHERE from_symbol_full_name=$f ORDER BY file_path, line;",
            ("$f", fromSymbolFullName));

    /// <inheritdoc />
    public IReadOnlyList<IndexedFile> GetFiles()
    {
        var list = new List<IndexedFile>();
        // The whole result is read while the lock is held, so the reader closes before another
        // caller can use the connection.
        lock (_gate)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM files ORDER BY path;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new IndexedFile
                {
                    FilePath = r.GetString(r.GetOrdinal("path")),
                    Language = r.GetString(r.GetOrdinal("language")),
                    SymbolCount = r.GetInt32(r.GetOrdinal("symbol_count")),
                    ReferenceCount = r.GetInt32(r.GetOrdinal("reference_count")),
                    LastIndexedUtc = DateTimeOffset.Parse(r.GetString(r.GetOrdinal("last_indexed_utc"))),
                    ContentHash = ReadOptionalString(r, "content_hash"),
                });
            }
        }
        return list;
    }

    /// <inheritdoc />
    public IndexStats GetStats()
    {
        lock (_gate)
        {
            // The three counts are separate statements. Holding the lock keeps this store's own
            // writes from landing between them, but not writes made by other processes.
            return new IndexStats(
                ScalarInt("SELECT COUNT(*) FROM files;"),
                ScalarInt("SELECT COUNT(*) FROM symbols;"),
                ScalarInt("SELECT COUNT(*) FROM refs;"));
        }
    }

    /// <summary>
    /// Adds a parameter with no value so a loop can set Value for each row.
    /// </summary>
    private static SqliteParameter AddParam(SqliteCommand cmd, string name)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        cmd.Parameters.Add(p);
        return p;
    }

    /// <summary>
    /// Every row is read into a list while the lock is held, so callers get results that no longer
    /// depend on the connection or the reader.
    /// </summary>
    private IReadOnlyList<CodeSymbol> QuerySymbols(string sql, params (string name, object value)[] ps)
    {
        var list = new List<CodeSymbol>();
        lock (_gate)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in ps)
                cmd.Parameters.AddWithValue(name, value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(ReadSymbol(r));
        }
        return list;
    }

    /// <summary>
    /// Works the same way as QuerySymbols, but maps each row with ReadReference.
    /// </summary>
    private IReadOnlyList<SymbolReference> QueryReferences(string sql, params (string name, object value)[] ps)
    {
        var list = new List<SymbolReference>();
        lock (_gate)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in ps)
                cmd.Parameters.AddWithValue(name, value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(ReadReference(r));
        }
        return list;
    }

    /// <summary>
    /// Every ordinal is looked up by name, so the column order of SELECT * does not matter. NULL in
    /// from_symbol_full_name or receiver_type becomes null.
    /// </summary>
    private static SymbolReference ReadReference(SqliteDataReader r) =>
        new()
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            TargetName = r.GetString(r.GetOrdinal("target_name")),
            FilePath = r.GetString(r.GetOrdinal("file_path")),
            Line = r.GetInt32(r.GetOrdinal("line")),
            FromSymbolFullName = r.IsDBNull(r.GetOrdinal("from_symbol_full_name")) ? null : r.GetString(r.GetOrdinal("from_symbol_full_name")),
            Snippet = r.GetString(r.GetOrdinal("snippet")),
            Conditions = ReadConditions(r),
            ReceiverKind = (ReceiverKind)r.GetInt32(r.GetOrdinal("receiver_kind")),
            ReceiverType = r.IsDBNull(r.GetOrdinal("receiver_type")) ? null : r.GetString(r.GetOrdinal("receiver_type")),
        };

    /// <summary>
    /// NULL, empty text and "[]" return an empty array without parsing. Malformed JSON is caught
    /// and also gives an empty array, and a JSON null gives an empty list.
    /// </summary>
    private static IReadOnlyList<CallCondition> ReadConditions(SqliteDataReader r)
    {
        var ordinal = r.GetOrdinal("conditions");
        if (r.IsDBNull(ordinal))
            return Array.Empty<CallCondition>();

        var json = r.GetString(ordinal);
        if (json.Length == 0 || json == "[]")
            return Array.Empty<CallCondition>();

        try
        {
            // Reads with default options. Properties that ConditionJson left out when writing take
            // their default values again.
            return JsonSerializer.Deserialize<List<CallCondition>>(json) ?? new List<CallCondition>();
        }
        catch
        {
            return Array.Empty<CallCondition>();
        }
    }

    /// <summary>
    /// Reads the same columns that InsertSymbols writes, and the three list columns go through
    /// ReadCsv.
    /// </summary>
    private static CodeSymbol ReadSymbol(SqliteDataReader r) =>
        new()
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            Name = r.GetString(r.GetOrdinal("name")),
            FullName = r.GetString(r.GetOrdinal("full_name")),
            Kind = (SymbolKind)r.GetInt32(r.GetOrdinal("kind")),
            ContainerFullName = r.IsDBNull(r.GetOrdinal("container_full_name")) ? null : r.GetString(r.GetOrdinal("container_full_name")),
            FilePath = r.GetString(r.GetOrdinal("file_path")),
            StartLine = r.GetInt32(r.GetOrdinal("start_line")),
            EndLine = r.GetInt32(r.GetOrdinal("end_line")),
            Signature = r.GetString(r.GetOrdinal("signature")),
            Language = r.GetString(r.GetOrdinal("language")),
            Annotations = ReadCsv(r, "annotations"),
            BaseTypes = ReadCsv(r, "base_types"),
            UsedTypes = ReadCsv(r, "used_types"),
        };

    private static IReadOnlyList<string> ReadCsv(SqliteDataReader r, string column)
    {
        var ordinal = r.GetOrdinal(column);
        if (r.IsDBNull(ordinal))
            return Array.Empty<string>();
        var raw = r.GetString(ordinal);
        // For example, "A,,B" gives ["A","B"], and an empty string gives an empty array.
        return raw.Length == 0 ? Array.Empty<string>() : raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Takes no lock of its own; GetStats calls it while holding _gate.
    /// </summary>
    private int ScalarInt(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        // Convert.ToInt32 turns the long returned by COUNT(*) into an int and throws
        // OverflowException above int.MaxValue.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Takes no lock; it is called from the constructor and from ClearAll, which holds _gate.
    /// </summary>
    private void Execute(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Releases the database connection.</summary>
    public void Dispose()
    {
        // The lock makes Dispose wait for any query or write in progress on the connection.
        lock (_gate)
        {
            try { _conn.Dispose(); }
            catch (SqliteException) { /* a failed rebuild leaves the live store to be replaced */ }
        }
    }

    /// <summary>
    /// WhenWritingDefault leaves out properties that hold their default value, which keeps the
    /// stored conditions JSON short.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ConditionJson = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
    };

    /// <inheritdoc />
    public ISymbolRebuild BeginRebuild() => new SqliteRebuild(Location);

    /// <summary>
    /// Stages a full rebuild in a sidecar database (<c>index.db.building</c>) and atomically
    /// swaps it over the live index at <see cref="SqliteRebuild.Commit"/>. The running server
    /// keeps serving its (complete, if slightly stale) index while this works: there is no
    /// delete-everything-first window, which both looked like data loss to a concurrent query
    /// and died to a hard lock timeout once a crash mid-rebuild left a write transaction open.
    /// </summary>
    private sealed class SqliteRebuild : ISymbolRebuild
    {
        /// <summary>
        /// The column lists leave out id, so the live tables assign fresh ids. Copying in id order
        /// keeps the sidecar's insertion order, which AllSymbols and AllReferences report.
        /// </summary>
        private const string SymbolColumns =
            "name, full_name, kind, container_full_name, file_path, start_line, end_line, signature, language, " +
            "annotations, base_types, used_types";

        private const string RefColumns =
            "target_name, file_path, line, from_symbol_full_name, snippet, conditions, receiver_kind, receiver_type";

        /// <summary>
        /// The files table has no id column; path is its key.
        /// </summary>
        private const string FileColumns = "path, language, symbol_count, reference_count, last_indexed_utc, content_hash";

        private readonly string _livePath;
        private readonly string _sidecarPath;
        /// <summary>
        /// Set to null after Commit or Dispose, and ReplaceFile then throws
        /// ObjectDisposedException.
        /// </summary>
        private SqliteSymbolStore? _sidecar;
        /// <summary>
        /// Set only after a successful copy; it tells Dispose to leave the sidecar files alone.
        /// </summary>
        private bool _committed;

        public SqliteRebuild(string livePath)
        {
            _livePath = livePath;
            // For example, ".../index.db" becomes ".../index.db.building".
            _sidecarPath = livePath + ".building";
            // Leftovers from an earlier interrupted rebuild are removed first, so the new store
            // starts empty and builds its own schema.
            DeleteSidecar();
            _sidecar = new SqliteSymbolStore(_sidecarPath);
        }

        public void ReplaceFile(
            string filePath,
            string language,
            IReadOnlyList<CodeSymbol> symbols,
            IReadOnlyList<SymbolReference> references,
            string contentHash) =>
            (_sidecar ?? throw new ObjectDisposedException(nameof(SqliteRebuild)))
                .ReplaceFile(filePath, language, symbols, references, contentHash);

        /// <summary>
        /// If the copy throws, the transaction is rolled back and _committed stays false. _sidecar
        /// is already null, so a later Commit returns at once and Dispose deletes the sidecar
        /// files.
        /// </summary>
        public void Commit()
        {
            if (_committed || _sidecar is null)
                return;

            // The files are about to be swapped out from under the sidecar connection.
            _sidecar.Dispose();
            _sidecar = null;

            // A separate connection to the live file. The live store's own connection is not used,
            // and busy_timeout applies only to this connection.
            using (var live = new SqliteConnection($"Data Source={_livePath}"))
            {
                live.Open();
                Run(live, "PRAGMA busy_timeout=30000;");
                // Single quotes in the path are doubled, so a path such as
                // "it's/index.db.building" stays one SQL string literal.
                Run(live, $"ATTACH DATABASE '{_sidecarPath.Replace("'", "''")}' AS incoming;");
                try
                {
                    // IMMEDIATE takes the write lock when the transaction starts, waiting up to
                    // the busy timeout for other writers.
                    Run(live, "BEGIN IMMEDIATE;");
                    // Readers (the MCP server) never hold long read transactions, so this
                    // waits out any in-flight query instead of landing on the rebuilt file.
                    Run(live, "DELETE FROM symbols; DELETE FROM refs; DELETE FROM files;");
                    // The same column list is used on both sides; the sidecar got its schema from
                    // InitSchema and EnsureColumns through its own store.
                    Run(live, $"INSERT INTO files ({FileColumns}) SELECT {FileColumns} FROM incoming.files;");
                    Run(live, $"INSERT INTO symbols ({SymbolColumns}) SELECT {SymbolColumns} FROM incoming.symbols ORDER BY id;");
                    Run(live, $"INSERT INTO refs ({RefColumns}) SELECT {RefColumns} FROM incoming.refs ORDER BY id;");
                    Run(live, "COMMIT;");
                }
                catch
                {
                    try { Run(live, "ROLLBACK;"); } catch { /* the live index is untouched either way */ }
                    // The exception is rethrown so the caller sees the failure, and the rows
                    // committed before stay in the live index.
                    throw;
                }
                finally
                {
                    try { Run(live, "DETACH DATABASE incoming;"); } catch { /* best effort */ }
                }

                // TRUNCATE copies the WAL into the main file and empties the -wal file. A failure
                // is ignored because the new rows are already committed.
                try { Run(live, "PRAGMA wal_checkpoint(TRUNCATE);"); }
                catch { /* best effort; another process may hold a reader */ }
            }

            // Marked only after the copy succeeds, and then the sidecar files are removed.
            _committed = true;
            DeleteSidecar();
        }

        /// <summary>
        /// For a rebuild that was abandoned or failed, this closes the sidecar and deletes its
        /// files. After Commit, the files are already gone and only the reference is cleared.
        /// </summary>
        public void Dispose()
        {
            _sidecar?.Dispose();
            _sidecar = null;
            if (!_committed)
                DeleteSidecar();
        }

        /// <summary>
        /// Static counterpart of Execute that works on whatever connection it is given.
        /// </summary>
        private static void Run(SqliteConnection conn, string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private void DeleteSidecar()
        {
            // Microsoft.Data.Sqlite pools connections by connection string, and a pooled
            // connection can keep the file open. Clearing the pool for this string lets the
            // deletes below succeed; constructing the connection does not open it.
            try { SqliteConnection.ClearPool(new SqliteConnection($"Data Source={_sidecarPath}")); }
            catch { /* nothing pooled for this (new) path */ }

            // WAL mode leaves -wal and -shm files beside the main file. All three are removed, and
            // each delete fails or succeeds on its own.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                try
                {
                    var path = _sidecarPath + suffix;
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch { /* best effort */ }
            }
        }
    }
}
