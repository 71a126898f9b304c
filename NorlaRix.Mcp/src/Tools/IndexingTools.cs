/*
 * Exposes three MCP tools over the per-repository session cache: one returns index counts, one
 * re-indexes either the whole repository or a single already-indexed file through
 * ICodeIndexService, and one reports whether a background refresh is still running, optionally
 * waiting for it. Each handler first gets the store from RepoSessionCache by repository path.
 * After any re-index the cache is told to drop the views it derived from the old index. Counts are
 * read only after that, so they reflect the refreshed store.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using NorlaRix.Core.Abstractions;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;

namespace NorlaRix.Mcp.Tools;

/// <summary>
/// Repository indexing state. Indexing is lazy and cached (see <see cref="RepoSessionCache"/>),
/// so edits made after the first index are invisible to queries until something re-indexes.
/// These tools exist so an agent never has to guess whether it is looking at stale data.
/// </summary>
public sealed class IndexingTools
{
    private readonly RepoSessionCache _repos;
    private readonly ICodeIndexService _index;

    public IndexingTools(RepoSessionCache repos, ICodeIndexService index)
    {
        _repos = repos;
        _index = index;
    }

    /// <summary>
    /// An expression-bodied property, so each read builds a fresh list of specs. Each spec pairs a
    /// name, description and JSON schema with the handler that receives the raw arguments.
    /// </summary>
    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new("index_repository",
            "Index a repository (first access) and return symbol/reference counts. The index is cached "
            + "per session — after you EDIT files, call 'reindex' to refresh, or queries will be stale.",
            SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath }, "path"),
            args => IndexRepository(ToolArgs.ReqPath(args))),

        new("reindex",
            "Refresh the cached index after files changed on disk. Whole repo by default, or pass "
            + "'file' to re-index just one file (fast — do this after editing a single file). Required "
            + "after edits since the index is cached.",
            SchemaBuilder.Schema(new
            {
                path = SchemaBuilder.RepoPath,
                file = SchemaBuilder.Str("Optional: re-index only this file (absolute, repo-relative, or file name).")
            }, "path"),
            Reindex),

        new("index_status",
            "Whether the answers you are getting come from the index already on disk (served instantly "
            + "when a repository was opened before) or from a fresh parse. Pass 'wait_ms' to block until "
            + "the background refresh finishes, then re-run your queries. State is 'fresh' or 'refreshing'.",
            SchemaBuilder.Schema(new
            {
                path = SchemaBuilder.RepoPath,
                wait_ms = SchemaBuilder.Int("Block up to this many milliseconds for the background refresh to finish (default 0 = report and return).")
            }, "path"),
            IndexStatus),
    ];

    internal string IndexRepository(string path)
    {
        var store = _repos.Store(path);
        // Counts come straight from the store, so they describe whatever is indexed now, which may
        // be stale after edits on disk.
        var stats = store.GetStats();
        return ToolJson.Json(new { files = stats.Files, symbols = stats.Symbols, references = stats.References });
    }

    internal string Reindex(JsonNode? args)
    {
        var path = ToolArgs.ReqPath(args);
        var store = _repos.Store(path);
        var root = System.IO.Path.GetFullPath(path);
        var file = args?["file"]?.GetValue<string>();

        if (!string.IsNullOrWhiteSpace(file))
        {
            // Resolution only searches paths already held by the index, so a file created since
            // the last index comes back not found. A whole-repository reindex is what picks it up.
            var resolved = SourceAccess.ResolveFilePath(store, file);
            if (resolved is null)
                return ToolError.NotFound($"File not found in index: {file}");
            _index.IndexFile(resolved, store);
            // Runs after IndexFile, so the derived views are next built from the updated index
            // rather than served from the old one.
            _repos.InvalidateDerived(root);
            // These are whole-store counts, not counts for the one re-indexed file.
            var single = store.GetStats();
            return ToolJson.Json(new { scope = "file", file = resolved, files = single.Files, symbols = single.Symbols, references = single.References });
        }

        _index.IndexRepository(root, store);
        _repos.InvalidateDerived(root);
        var stats = store.GetStats();
        return ToolJson.Json(new { scope = "repository", files = stats.Files, symbols = stats.Symbols, references = stats.References });
    }

    internal string IndexStatus(JsonNode? args)
    {
        // A missing or null wait_ms becomes 0, which reports the current state without waiting.
        var state = _repos.Status(ToolArgs.ReqPath(args), args?["wait_ms"]?.GetValue<int?>() ?? 0);
        return ToolJson.Json(new
        {
            state = state.Fresh ? "fresh" : "refreshing",
            files = state.Stats.Files,
            symbols = state.Stats.Symbols,
            references = state.Stats.References
        });
    }
}
