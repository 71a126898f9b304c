using System.Text.Json.Nodes;
using NorlaRix.Core.Abstractions;
using NorlaRix.Mcp.Payloads;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;
using static NorlaRix.Mcp.Protocol.SchemaBuilder;

namespace NorlaRix.Mcp.Tools;

/// <summary>File/folder tools: overview, tree, per-file relationships and details.</summary>
public sealed class FileTools(RepoSessionCache repos, IFileGraphService files, IGitService git)
{
    private readonly RepoSessionCache _repos = repos;
    private readonly IFileGraphService _files = files;
    private readonly IGitService _git = git;

    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new("get_overview",
            "Orient on a repository in one call: file/symbol/reference counts, language breakdown, symbol-kind distribution, and the top-level directory layout. Call this first when you don't know the project.",
            Schema(new { path = RepoPath }, ["path"]), Overview),
        new("get_file_tree",
            "The repository's folder structure with per-folder file/symbol counts AND the architectural role mix of each folder (how many controllers, services, entities live there) — the 'where does the code live, and what kind of code is it' map. Folders only by default; pass 'subtree' to look inside one, which also lists its files.",
            Schema(new
            {
                path = RepoPath,
                depth = Int("Folder levels to show (default 2). Deeper costs more; 3 is usually the most that stays readable."),
                subtree = Str("Relative folder path to root at, e.g. 'src/Services'. Lists that folder's files too.")
            }, ["path"]),
            FileTree),
        new("get_file_relationships",
            "File-level dependencies for one file: which files NEED it (depend on it — what breaks if you change it) and which files IT needs. Each link weighted + sampled with the symbol names that connect them. Pass sites=true to also get the SOURCE LINES in this file that create each dependency — the import, the constructor call, the query — so you can go straight to the line instead of searching for it.",
            Schema(new
            {
                path = RepoPath,
                file = Str("File path (absolute, repo-relative, or just the file name)."),
                sites = Str("'true' to include the source lines that create each dependency. Off by default — it is one row per wiring line.")
            }, ["path", "file"]),
            FileRelationships),
        new("get_file_details",
            "One-glance metadata for a file: line count and a real structure breakdown (classes / functions / properties / fields), its dependencies + dependents, and its git history — the recent commits that touched it (newest first), when it was first added, and commit + author counts. The 'what should I know about this file' call.",
            Schema(new
            {
                path = RepoPath,
                file = Str("File path (absolute, repo-relative, or just the file name)."),
                recent = Int("How many recent commits to include (default 5, max 20).")
            }, ["path", "file"]),
            FileDetails),
    ];

    // ------------------------------------------------------------------

    internal string Overview(JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        var store = _repos.Store(path);
        var stats = store.GetStats();
        // Languages are ordered by file count rather than symbol count, so a language with a few
        // very large files can rank below one with many small files.
        var languages = store.GetFiles()
            .GroupBy(f => f.Language)
            .Select(g => new { language = g.Key, files = g.Count(), symbols = g.Sum(x => x.SymbolCount) })
            .OrderByDescending(x => x.files);
        var kinds = store.AllSymbols()
            .GroupBy(s => s.Kind)
            .Select(g => new { kind = g.Key.ToString(), count = g.Count() })
            .OrderByDescending(x => x.count);
        // The tree is built without a role map, so the top-level entries carry only names and
        // counts.
        var root = _files.GetTree(store); // no role map — we only want the folder layout
        // A plain file at the root counts as one file and gets a null isFolder, so the serialized
        // entry reads differently from a folder.
        var top = root.Children.Select(c => new
        {
            name = c.Name,
            isFolder = c.IsDirectory ? true : (bool?)null,
            files = c.IsDirectory ? c.FileCount : 1,
            symbols = c.SymbolCount
        });
        return ToolJson.Json(new
        {
            root = Path.GetFullPath(path),
            files = stats.Files,
            symbols = stats.Symbols,
            references = stats.References,
            languages,
            symbolKinds = kinds,
            topLevel = top
        });
    }

    /// <summary>
    /// Answers with the file's shape, its links, its role and its git history in one payload; the
    /// symbol, relationship and history lookups all use the same resolved path.
    /// </summary>
    internal string FileDetails(JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        var store = _repos.Store(path);
        var file = ToolArgs.Req(args, "file");
        // When the name cannot be resolved the raw argument is used as given, so the symbol, role
        // and history lookups below all run against that same string and simply find nothing.
        var resolved = SourceAccess.ResolveFilePath(store, file) ?? file;
        var symbols = store.SymbolsInFile(resolved);
        // The role map is keyed by the repository path argument and not the resolved file path.
        var map = _repos.Roles(path);
        // The same role map is passed here and read below for the file's own role, so the
        // dependency links and the role fact come from a single lookup.
        var rels = _files.GetFileRelationships(store, resolved, _repos.Stack(path), map);
        var lines = 0;
        // A file that is missing or cannot be read reports zero lines instead of failing the whole
        // call; any exception from the read is swallowed here.
        try { lines = File.Exists(resolved) ? File.ReadAllLines(resolved).Length : 0; } catch { }

        // How it has evolved in git. A symbol index says what is in the file now; this says
        // how it got there — the next engineer's first three questions after "what's in this".
        var history = _git.GetFileHistory(Path.GetFullPath(path), resolved, recent: ToolArgs.Limit(args, 5, "recent"));

        return ToolJson.Json(new
        {
            file = rels.File,
            resolvedPath = resolved,
            lines,
            symbols = symbols.Count,
            // What the file is made of — the question you ask before deciding where to put
            // something. "120 symbols" does not tell you if it is 40 classes or 120 methods;
            // the shape of the file is the actual answer to "where do I add this?".
            classes = symbols.Count(s => SymbolKinds.TypeKindsForCount.Contains(s.Kind)),
            functions = symbols.Count(s => SymbolKinds.CallableKinds.Contains(s.Kind)),
            properties = symbols.Count(s => s.Kind == Core.Models.SymbolKind.Property),
            fields = symbols.Count(s => s.Kind == Core.Models.SymbolKind.Field),
            dependencies = rels.Dependencies.Select(FilePayloads.LinkDto),
            dependents = rels.Dependents.Select(FilePayloads.LinkDto),
            // What this file IS in the architecture (Controller, Repository, Entity…) and why
            // — from the attribute/naming-convention evidence, never an inference from edges.
            role = map.FactForFile(resolved) is { Role: not Core.Models.SymbolRole.Plain } f
                ? new { role = f.Role.ToString(), reason = f.Reason, evidence = f.Evidence.ToString() }
                : null,
            // Null when the file isn't in git (untracked, or the repo has no history) — so the
            // agent can tell "never committed" apart from "commits, but none below the sample".
            history = history is null ? null : new
            {
                commits = history.CommitCount,
                authors = history.AuthorCount,
                firstAdded = history.FirstAddedDate,
                lastChanged = history.Last is { } last ? GitPayloads.CommitDto(last) : null,
                recent = history.Recent.Select(GitPayloads.CommitDto),
            }
        });
    }

    /// <summary>
    /// Returns the folder tree with role counts; when a subtree is given the tree is rooted there
    /// instead of at the repository root.
    /// </summary>
    internal string FileTree(JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        // A whitespace-only subtree is passed on as given, but it still counts as "no subtree"
        // when the default depth is chosen.
        var folder = args?["subtree"]?.GetValue<string>();
        // Deeper default when drilling: inside one folder there is no root overview fighting
        // for tokens, so one more level is affordable.
        var depth = ToolArgs.Limit(args, string.IsNullOrWhiteSpace(folder) ? 2 : 3, "depth");
        return ToolJson.Json(FilePayloads.TreeDto(_files.GetTree(_repos.Store(path), _repos.Roles(path), depth, folder)));
    }

    /// <summary>
    /// The wiring argument is null unless sites is set, so the relationship service is expected to
    /// skip the source-line lookup when it gets null.
    /// </summary>
    internal string FileRelationships(JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        var sites = ToolArgs.Flag(args, "sites");

        // The wiring is build-on-demand per link and cheap, but it still parses the referenced
        // files — so only pay for it when the caller asked for the lines. Cached all the same:
        // the next ask for a neighbour's lines should not re-parse.
        var wiring = sites ? _repos.Wiring(path) : null;
        // The file argument is passed unresolved here, unlike FileDetails, so resolving the name
        // is left to the graph service.
        var rels = _files.GetFileRelationships(_repos.Store(path), ToolArgs.Req(args, "file"), _repos.Stack(path), _repos.Roles(path), wiring);
        return ToolJson.Json(FilePayloads.FileRelDto(rels, sites));
    }
}
