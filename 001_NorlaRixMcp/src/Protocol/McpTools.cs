using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;
using NorlaRix.Mcp.Session;

namespace NorlaRix.Mcp.Protocol;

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
            _ => ProjectGraphScope.Roles,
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
}

internal static class ToolJson
{
    // The GUI's bridge serves the same records, so both ends go through the one
    // serializer rather than each guessing at how long a string may run.
    internal static string Json(object value) => PayloadJson.Serialize(value);
}
