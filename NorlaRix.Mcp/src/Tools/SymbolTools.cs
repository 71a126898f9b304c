/*
 * Exposes symbol-level MCP tools over one repository's indexed store: name search with an optional
 * kind filter, exact-name definitions, references, implementers of a type, a per-file outline, and
 * source retrieval. Each handler resolves the store through RepoSessionCache from the required
 * path argument, queries it, and maps the results through SymbolPayloads before serialising. Only
 * find_implementations goes through IRelationshipService rather than querying the store directly.
 * Source text is read from disk by SourceAccess.ReadSlice, which clamps line windows to the file
 * and to at most 400 lines past the start.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;
using NorlaRix.Mcp.Payloads;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;

namespace NorlaRix.Mcp.Tools;

public sealed class SymbolTools
{
    private readonly RepoSessionCache _repos;
    private readonly IRelationshipService _relationships;

    public SymbolTools(RepoSessionCache repos, IRelationshipService relationships)
    {
        _repos = repos;
        _relationships = relationships;
    }

    /// <summary>
    /// Built anew on each read of the property.
    /// </summary>
    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new("search_symbols", "Search symbols by name. Optional 'kind' filter: 'functions' (standalone "
                + "functions + class methods + constructors), 'classes' (types: class/struct/record/interface/"
                + "enum/...), or 'all' (default). An empty query with a kind lists every symbol of that kind.",
            SchemaBuilder.Schema(new
            {
                path = SchemaBuilder.RepoPath,
                query = SchemaBuilder.Str("Name fragment (optional — omit/empty to list all)."),
                kind = SchemaBuilder.Str("Filter: functions | classes | all (default all)."),
                limit = SchemaBuilder.Int("Max results (default 200).")
            }, "path"),
            SearchSymbols),
        new("find_definition", "Find where a symbol is declared, by exact name, with file:line.",
            SchemaBuilder.Schema(new
            {
                path = SchemaBuilder.RepoPath,
                name = SchemaBuilder.Str("Exact symbol name."),
                limit = SchemaBuilder.Int("Max results (default 50).")
            }, "path", "name"),
            FindDefinition),
        new("find_references", "Find use-sites of a name (who references/calls it), with file:line.",
            SchemaBuilder.Schema(new
            {
                path = SchemaBuilder.RepoPath,
                name = SchemaBuilder.Str("Symbol name."),
                limit = SchemaBuilder.Int("Max results (default 200).")
            }, "path", "name"),
            FindReferences),
        new("find_implementations", "Find every type that extends or implements a given class/interface "
                + "(its subtypes + implementers). The 'who is affected if I change this base type' query.",
            SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath, type = SchemaBuilder.Str("Class / interface name.") }, "path", "type"),
            FindImplementations),
        new("list_file_symbols", "Outline a file: every symbol declared in it (classes, methods, functions, "
                + "fields) with kind + line range, in source order. Cheap way to understand a file's structure "
                + "before reading it.",
            SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath, file = SchemaBuilder.Str("File path (absolute, repo-relative, or file name).") }, "path", "file"),
            ListFileSymbols),
        new("get_source", "Get the actual SOURCE CODE — either a symbol's body (pass 'symbol') or an explicit "
                + "file line-range (pass 'file' + optional start_line/end_line). Use after find_definition/search "
                + "to read code without grepping the file yourself.",
            SchemaBuilder.Schema(new
            {
                path = SchemaBuilder.RepoPath,
                symbol = SchemaBuilder.Str("Symbol name — returns each matching definition's body."),
                file = SchemaBuilder.Str("File path (alternative to 'symbol')."),
                start_line = SchemaBuilder.Int("Start line (with 'file')."),
                end_line = SchemaBuilder.Int("End line (with 'file').")
            }, "path"),
            GetSource),
    ];

    internal string SearchSymbols(JsonNode? args)
    {
        var store = _repos.Store(ToolArgs.ReqPath(args));
        var query = args?["query"]?.GetValue<string>() ?? string.Empty;
        var limit = ToolArgs.Limit(args, 200);
        // kind filter: "functions" → callables, "classes" → type declarations, else all.
        var kind = args?["kind"]?.GetValue<string>()?.ToLowerInvariant() switch
        {
            "functions" or "callables" or "function" or "methods" => SymbolKinds.CallableKinds,
            "classes" or "class" or "types" or "type" => SymbolKinds.TypeKinds,
            _ => null,
        };
        // Without a recognised kind, the plain name search runs; with one, the store filters by
        // the chosen kind set. An empty query is passed on unchanged, which the tool description
        // relies on to list every symbol of a kind.
        IReadOnlyList<CodeSymbol> results = kind is null
            ? store.SearchSymbols(query, limit)
            : store.SearchByKind(query, kind, limit);
        return ToolJson.Json(results.Select(SymbolPayloads.Sym));
    }

    internal string GetSource(JsonNode? args)
    {
        var store = _repos.Store(ToolArgs.ReqPath(args));
        var symbol = args?["symbol"]?.GetValue<string>();
        var file = args?["file"]?.GetValue<string>();

        // The symbol branch wins when both 'symbol' and 'file' are given.
        if (!string.IsNullOrWhiteSpace(symbol))
        {
            // At most five matching definitions are returned, each with its own slice. When a
            // definition's end line is not after its start, ReadSlice falls back to 60 lines from
            // the start. A read failure becomes a message in that definition's source field
            // instead of an error.
            var defs = store.FindDefinitions(symbol, 5);
            if (defs.Count == 0) return ToolError.NotFound("No definition named '" + symbol + "'.");
            return ToolJson.Json(defs.Select(d => new
            {
                qualifiedName = d.FullName, kind = d.Kind.ToString(), file = d.FilePath,
                startLine = d.StartLine, endLine = d.EndLine,
                source = SourceAccess.ReadSlice(d.FilePath, d.StartLine, d.EndLine, 60)
            }));
        }
        if (!string.IsNullOrWhiteSpace(file))
        {
            // A file the index doesn't hold is read only from inside the repository.
            var root = Path.GetFullPath(ToolArgs.ReqPath(args));
            // A relative 'file' is resolved against the repository root, while an absolute one
            // stays as given. The containment check below then decides whether it may be read.
            var inside = Path.GetFullPath(file, root);
            // Indexed paths are tried first. Only on a miss is the raw path accepted, and then
            // only when PathPolicy.Contains places it under the root.
            var resolved = SourceAccess.ResolveFilePath(store, file) ?? (PathPolicy.Contains(root, inside) ? inside : null);
            if (resolved is null) return ToolError.NotFound("No file matching '" + file + "' in the repository.");
            var sl = args?["start_line"]?.GetValue<int>() ?? 1;
            var el = args?["end_line"]?.GetValue<int>() ?? sl + 60;
            return ToolJson.Json(new { file = resolved, startLine = sl, endLine = el,
                source = SourceAccess.ReadSlice(resolved, sl, el, 60) });
        }
        // Reached only when neither argument is non-blank, so there is nothing to read.
        return ToolError.BadRequest("Provide 'symbol' (returns its body) or 'file' (+ optional start_line/end_line).");
    }

    internal string ListFileSymbols(JsonNode? args)
    {
        var store = _repos.Store(ToolArgs.ReqPath(args));
        var input = ToolArgs.Req(args, "file");
        // An input that matches no indexed path is passed to the store as typed, so this method
        // itself never reports the file as not found.
        var resolved = SourceAccess.ResolveFilePath(store, input) ?? input;
        return ToolJson.Json(store.SymbolsInFile(resolved).Select(SymbolPayloads.Sym));
    }

    /// <summary>
    /// The default limit is 50, lower than the 200 used for searches and references.
    /// </summary>
    internal string FindDefinition(JsonNode? args)
        => ToolJson.Json(_repos.Store(ToolArgs.ReqPath(args)).FindDefinitions(ToolArgs.Req(args, "name"), ToolArgs.Limit(args, 50)).Select(SymbolPayloads.Sym));

    internal string FindReferences(JsonNode? args)
        => ToolJson.Json(_repos.Store(ToolArgs.ReqPath(args)).FindReferences(ToolArgs.Req(args, "name"), ToolArgs.Limit(args, 200)).Select(SymbolPayloads.Ref));

    /// <summary>
    /// Takes no limit argument, so the whole set returned by the relationship service is
    /// serialised.
    /// </summary>
    internal string FindImplementations(JsonNode? args)
        => ToolJson.Json(_relationships.FindImplementations(_repos.Store(ToolArgs.ReqPath(args)), ToolArgs.Req(args, "type")).Select(SymbolPayloads.Sym));
}
