using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorlaRix.Core.Common;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;
using NorlaRix.Mcp.Session;
using NorlaRix.Mcp.Tools;

namespace NorlaRix.Mcp.Protocol;

/// <summary>
/// Every tool of the eight tool classes, by name: <c>tools/list</c> describes them and
/// <c>tools/call</c> runs one, its text result held to <see cref="ResultBudget"/>.
/// </summary>
public sealed class McpTools
{
    private readonly IReadOnlyList<ToolSpec> _tools;

    public McpTools(IndexingTools indexing, ProjectTools projects, FileTools files, SymbolTools symbols,
        AnalysisTools analysis, GraphTools graph, GitTools git, StackTools stack)
    {
        _tools = [.. indexing.Tools, .. projects.Tools, .. files.Tools, .. symbols.Tools,
                  .. analysis.Tools, .. graph.Tools, .. git.Tools, .. stack.Tools];
    }

    public IReadOnlyList<object> Definitions =>
        _tools.Select(t => (object)new { name = t.Name, description = t.Description, inputSchema = t.InputSchema }).ToList();

    /// <summary>Runs the named tool on the call's <c>arguments</c>; an unknown tool, a bad argument or a refusal is an error result.</summary>
    public object Call(JsonNode? @params)
    {
        var name = @params?["name"]?.GetValue<string>() ?? string.Empty;
        var tool = _tools.FirstOrDefault(t => t.Name == name);
        if (tool is null)
            return Result(ToolError.NotFound($"Unknown tool '{name}'.", _tools.Select(t => t.Name)), isError: true);
        try
        {
            var text = ResultBudget.Enforce(name, tool.Handle(@params?["arguments"]));
            return Result(text, ToolError.Is(text));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException or FormatException)
        {
            return Result(ToolError.BadRequest(ex.Message), isError: true);
        }
    }

    private static object Result(string text, bool isError) =>
        new { content = new[] { new { type = "text", text } }, isError = isError ? true : (bool?)null };
}

internal static class SchemaBuilder
{
    internal static object Str(string description) => new { type = "string", description };
    internal static object Int(string description) => new { type = "integer", description };
    internal static object Schema(object properties, params string[] required)
        => new { type = "object", properties, required };

    internal static readonly object RepoPath = Str("Absolute path to the repository root.");
}

internal static class ToolArgs
{
    internal static string ReqPath(JsonNode? args) => Req(args, "path");

    internal static string Req(JsonNode? args, string key)
        => args?[key]?.GetValue<string>() ?? throw new InvalidOperationException($"'{key}' is required");

    internal static int Limit(JsonNode? args, int @default)
        => args?["limit"]?.GetValue<int>() ?? @default;

    internal static int Limit(JsonNode? args, int @default, string key)
        => args?[key]?.GetValue<int>() ?? @default;

    internal static bool Flag(JsonNode? args, string key)
    {
        // Accepts a JSON true or the string "true" in any letter case; anything else, including a
        // missing key, reads as false.
        var node = args?[key];
        return node is not null &&
               (node.GetValueKind() == System.Text.Json.JsonValueKind.True ||
                string.Equals(node.ToString(), "true", StringComparison.OrdinalIgnoreCase));
    }

    internal static ProjectGraphScope ModeOf(JsonNode? args) =>
        args?["mode"]?.GetValue<string>()?.ToLowerInvariant() switch
        {
            "files" => ProjectGraphScope.Files,
            "classes" => ProjectGraphScope.Classes,
            "functions" => ProjectGraphScope.Functions,
            _ => ProjectGraphScope.Auto,
        };

}

// One MCP answer the editor's chat answers the same way: a not-found that says
// what the repository does have, and a bad request that says how to fix it,
// rather than either of them reading as an exception.
internal static class ToolError
{
    internal static string NotFound(string message, object? available = null) => Reply(message, available);

    internal static string BadRequest(string message, object? available = null) => Reply(message, available);

    /// <summary>
    /// Both kinds share one payload shape, and the caller chooses the wording. When available is
    /// null it is still written out as null.
    /// </summary>
    private static string Reply(string message, object? available)
        => ToolJson.Json(new { message, available });

    /// <summary>
    /// Whether a tool's text is one of these replies: a message and, unless the serializer left
    /// a null out, what is available.
    /// </summary>
    internal static bool Is(string text)
    {
        try
        {
            return JsonNode.Parse(text) is JsonObject o && o.ContainsKey("message")
                && o.Count == (o.ContainsKey("available") ? 2 : 1);
        }
        catch (System.Text.Json.JsonException) { return false; }
    }
}

internal static class ToolJson
{
    // The GUI's bridge serves the same records, so both ends go through the one
    // serializer rather than each guessing at how long a string may run.
    internal static string Json(object value) => PayloadJson.Serialize(value);
}
