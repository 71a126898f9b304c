using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorlaRix.Mcp.Protocol;

/// <summary>A registered MCP tool.</summary>
/// <param name="Name">Unique tool name (e.g. "read_file").</param>
/// <param name="Description">Human-readable description shown to the client.</param>
/// <param name="InputSchema">The tool's <c>inputSchema</c> (a JSON Schema object).</param>
/// <param name="Handle">Produces the tool's text result from the call's <c>arguments</c>.</param>
internal sealed record ToolSpec(
    string Name,
    string Description,
    object InputSchema,
    Func<JsonNode?, string> Handle);
