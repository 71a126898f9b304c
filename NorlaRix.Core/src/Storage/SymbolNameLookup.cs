using NorlaRix.Core.Common;

namespace NorlaRix.Core.Storage;

/// <summary>
/// Reads a name's declaration facts straight off the persisted index — the same index
/// <see cref="SqliteSymbolStoreFactory"/> serves.
/// </summary>
public static class SymbolNameLookup
{
    public static SymbolNameFacts Lookup(string indexPath, string name)
    {
        // An empty name or a missing index file yields default, which is (0, 0), so Known is
        // false.
        if (string.IsNullOrEmpty(name) || !File.Exists(indexPath))
            return default;
        try
        {
            // Read-only, so a lookup never creates a file at the path or writes into an index.
            var cs = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = indexPath,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Shared,
            }.ToString();
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection(cs);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*), COUNT(DISTINCT file_path) FROM symbols WHERE name = $n";
            cmd.Parameters.AddWithValue("$n", name);
            using var r = cmd.ExecuteReader();
            // COUNT always returns one row, and a name declared nowhere gives (0, 0). Three
            // declarations across two files give (3, 2).
            return r.Read() ? new SymbolNameFacts(r.GetInt32(0), r.GetInt32(1)) : default;
        }
        catch { return default; }   // no index, locked, anything — the editor degrades to nothing
    }
}

/// <summary>
/// How many declarations bear a name and how many files they live in, read straight off the store,
/// so the editor can tell a name our index never sees — Eloquent's <c>Model::first</c>, Laravel's
/// <c>Route::get</c> — from a name that genuinely resolves nowhere.
/// </summary>
public readonly record struct SymbolNameFacts(int Declarations, int Files)
{
    /// True once anything anywhere declares the name — only then can its absence from a file prove
    /// the name cannot resolve in that file.
    public bool Known => Declarations > 0;
}
