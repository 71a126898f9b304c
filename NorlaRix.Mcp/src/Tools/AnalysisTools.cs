/*
 * Serves five code-analysis tools over a repository path, with each handler reading its arguments
 * from JSON, running one analysis service and returning the result as JSON text. Find-callers,
 * dead code, pivots and stats take a store from the session cache and build a call graph from it
 * on every request. Find-callers asks for the plain store, while the three others ask for the
 * settled store. The data model skips the store and works from type shapes collected by the index
 * service. The handlers share no mutable state beyond the injected services and cache.
 */
using System.Linq;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.DeadCode;
using NorlaRix.Mcp.Payloads;
using NorlaRix.Mcp.Protocol;
using NorlaRix.Mcp.Session;

namespace NorlaRix.Mcp.Tools;

/// <summary>The call-graph / shape analyses: callers, dead code, model shape.</summary>
public sealed class AnalysisTools
{
    /// <summary>
    /// Per-path session cache that supplies the store, file roles, detected stack and file graph
    /// that the handlers pass to the analysis services.
    /// </summary>
    private readonly RepoSessionCache _repos;
    private readonly ICodeIndexService _index;
    private readonly ICallGraphService _callGraph;
    private readonly IDeadCodeService _deadCode;
    private readonly IDataModelService _dataModel;

    public AnalysisTools(RepoSessionCache repos, ICodeIndexService index, ICallGraphService callGraph, IDeadCodeService deadCode, IDataModelService dataModel)
    {
        _repos = repos;
        _index = index;
        _callGraph = callGraph;
        _deadCode = deadCode;
        _dataModel = dataModel;
    }

    /// <summary>
    /// Pairs each tool name, description and input schema with its handler; the names after each
    /// schema object are the required arguments, so path (and symbol for find_callers) must be
    /// present.
    /// </summary>
    internal IReadOnlyList<ToolSpec> Tools =>
    [
        new(
            Name: "find_callers",
            Description: "Resolve a symbol and return who calls it and what it calls (function- and class-scoped), each with file:line.",
            InputSchema: SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath, symbol = SchemaBuilder.Str("Symbol name to analyse.") }, "path", "symbol"),
            Handle: args => FindCallers(ToolArgs.ReqPath(args), ToolArgs.Req(args, "symbol"))),
        new(
            Name: "find_dead_code",
            Description: "List apparently-unused callables (name never called, not a framework entry point), graded High/Medium/Low confidence, highest first. Carries the counts it skipped (test/generated/config files) so the list can't read as 'everything unused in this repo'.",
            InputSchema: SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath, limit = SchemaBuilder.Int("Max findings to list (default 100, highest confidence first).") }, "path"),
            Handle: FindDeadCode),
        new(
            Name: "find_pivots",
            Description: "The call graph's PIVOTS — the load-bearing code, ranked two ways: 'impact' (highest fan-in = most depended-on, so a change ripples widest) and 'heavy' (highest fan-out = the orchestrators that pull in the most other code). Each carries fan_in + fan_out + a kind (hub | orchestrator | both). Name-collision (ambiguous) edges and test files are excluded so the list is real pivots, not common names.",
            InputSchema: SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath, limit = SchemaBuilder.Int("Max entries per leaderboard (default 25).") }, "path"),
            Handle: Pivots),
        new(
            Name: "get_call_graph_stats",
            Description: "Project-level call-graph analytics: callable/edge counts, resolved-vs-external ratio, entry points (never-called) and leaves, average fan-out, and the most-called / busiest-calling / top-external leaderboards. The shape of the whole codebase's control flow.",
            InputSchema: SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath }, "path"),
            Handle: CallGraphStats),
        new(
            Name: "get_data_model",
            Description: "Reconstruct a Merise-style conceptual data model: entities + properties + identifiers, associations with cardinalities, and inheritance links. Entities are capped most-connected-first, and associations are filtered to the entities returned so no link points at something absent.",
            InputSchema: SchemaBuilder.Schema(new { path = SchemaBuilder.RepoPath, limit = SchemaBuilder.Int("Max entities (default 40, most-connected first).") }, "path"),
            Handle: DataModel),
    ];

    /// <summary>
    /// Finds definitions matching the symbol name and returns one JSON entry per definition, so a
    /// name defined in several places yields several entries, each with its own callers and
    /// callees.
    /// </summary>
    internal string FindCallers(string path, string symbol)
    {
        var store = _repos.Store(path);
        var graph = _callGraph.Build(store);
        return ToolJson.Json(store.FindDefinitions(symbol, 5).Select(d =>
        {
            // Usage is looked up in the graph built above for this request, once per matching
            // definition.
            var usage = _callGraph.GetUsage(graph, d);
            return new { fullName = d.FullName, kind = d.Kind.ToString(), callers = usage.Callers.Select(SymbolPayloads.Site), callees = usage.Callees.Select(SymbolPayloads.Site) };
        }));
    }

    /// <summary>
    /// The dormant-code scan. The findings are sorted before truncation and every count is taken
    /// from the whole report, so the totals describe the whole repo rather than the returned page.
    /// Alongside the findings it reports how many callables were analysed, how many files were
    /// excluded, and how many definitions were resolved elsewhere.
    /// </summary>
    internal string FindDeadCode(System.Text.Json.Nodes.JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        var store = _repos.SettledStore(path);
        // Copies the default options but swaps in an entry-point predicate derived from the repo's
        // detected stack, so framework-invoked callables are judged by that stack's rules.
        var options = DeadCodeOptions.Default with
        {
            IsFrameworkEntryPoint = NorlaRix.Core.Stacks.StackSymbolOverlay.From(_repos.Stack(path)).IsFrameworkEntryPoint,
        };
        // The dead-code scan gets the call graph and file roles from this request's session data
        // rather than building them itself.
        var ctx = new DeadCodeContext
        {
            Calls = _callGraph.Build(store),
            Roles = _repos.Roles(path),
        };
        var report = _deadCode.FindDormant(store, options, ctx);

        var limit = ToolArgs.Limit(args, 100);
        // Orders by the numeric value of the confidence grade, then by full name with ordinal
        // comparison, so equal grades come back in a fixed, culture-independent order on every
        // call.
        var findings = report.Findings
            .OrderBy(static f => (int)f.Confidence)
            .ThenBy(static f => f.Symbol.FullName, StringComparer.Ordinal)
            .ToList();

        // With limit 100 and 250 findings, returnedCount is 100 and truncated is true; with 40
        // findings, returnedCount is 40 and truncated is null rather than false.
        return ToolJson.Json(new
        {
            findings = findings.Take(limit).Select(AnalysisPayloads.DeadDto),
            // Counted from the whole report, before truncation.
            totalCount = report.Count,
            returnedCount = Math.Min(limit, findings.Count),
            truncated = findings.Count > limit ? true : (bool?)null,
            analyzedCallableCount = report.AnalyzedCallableCount,
            excludedFileCount = report.ExcludedFileCount,
            resolvedElsewhereCount = report.ResolvedElsewhereCount,
        });
    }

    /// <summary>The call graph's pivots (<see cref="ICallGraphService.FindPivots"/>), using the repo's file roles and file graph.</summary>
    internal string Pivots(System.Text.Json.Nodes.JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        var store = _repos.SettledStore(path);
        // The limit defaults to 25 and is handed to FindPivots together with the roles and file
        // graph; the callable and file leaderboards below all come from this single report.
        var report = _callGraph.FindPivots(_callGraph.Build(store), ToolArgs.Limit(args, 25), _repos.Roles(path), _repos.FileGraph(path));
        return ToolJson.Json(new
        {
            callableCount = report.CallableCount,
            avgFanIn = report.AvgFanIn,
            avgFanOut = report.AvgFanOut,
            impact = report.Impact.Select(AnalysisPayloads.PivotDto),
            heavy = report.Heavy.Select(AnalysisPayloads.PivotDto),
            fileImpact = report.FileImpact.Select(AnalysisPayloads.FilePivotDto),
            fileHeavy = report.FileHeavy.Select(AnalysisPayloads.FilePivotDto),
            // How many edges were counted, and why the rest were not.
            edges = new
            {
                total = report.Edges.Total,
                counted = report.Edges.Counted,
                ambiguous = report.Edges.Ambiguous,
                unresolved = report.Edges.Unresolved,
                testOrPlumbing = report.Edges.TestOrPlumbing,
                countedFraction = Math.Round(report.Edges.CountedFraction, 3),
            },
        });
    }

    /// <summary>
    /// One chain: required path, settled store, fresh call graph, computed statistics, then the
    /// payload mapping.
    /// </summary>
    internal string CallGraphStats(System.Text.Json.Nodes.JsonNode args)
        => ToolJson.Json(AnalysisPayloads.StatsDto(_callGraph.ComputeStats(_callGraph.Build(_repos.SettledStore(ToolArgs.ReqPath(args))))));

    internal string DataModel(System.Text.Json.Nodes.JsonNode args)
    {
        var path = ToolArgs.ReqPath(args);
        // Type shapes are collected from the path through the index service, not from the cached
        // store the call-graph tools use.
        var shapes = _index.CollectTypeShapes(path);
        var model = _dataModel.Build(shapes, _repos.Stack(path));
        // The whole model is built first and the entity limit, default 40, is applied only when
        // mapping to the payload.
        return ToolJson.Json(AnalysisPayloads.DataModelDto(model, ToolArgs.Limit(args, 40)));
    }
}
