using System.Text.Json;
using System.Text.Json.Nodes;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Mcp.Protocol;

// The Model Context Protocol over stdio: newline-delimited JSON-RPC 2.0 on
// stdin/stdout. One request arrives per line and one response leaves per line;
// anything that is not a request (a notification) gets no response at all.
public sealed class McpServer
{
    private readonly McpTools _tools;

    public McpServer(McpTools tools) => _tools = tools;

    public async Task RunAsync()
    {
        // UTF-8 without a byte order mark, so no BOM bytes precede the first JSON line.
        using var stdin = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
        await using var stdout = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n",
        };

        while (await stdin.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonNode? message;
            try { message = JsonNode.Parse(line); }
            catch { continue; } // not JSON — nothing to answer to

            var method = (message as JsonObject)?["method"] is JsonValue methodValue
                && methodValue.TryGetValue<string>(out var methodName) ? methodName : null;
            // Messages without a method are skipped before dispatch, and so are messages whose
            // method is not a string, and messages that are not JSON objects.
            if (method is null) continue; // a response or notification from the client

            var id = message!["id"];
            object? result = null;
            JsonObject? error = null;

            try
            {
                // The method still runs for a notification; only the reply is dropped below.
                result = Dispatch(method, message["params"]);
            }
            catch (Exception ex)
            {
                error = new JsonObject
                {
                    ["code"] = -32603,
                    ["message"] = ex.Message,
                };
            }

            if (id is null) continue; // notification

            // The id is cloned because a JsonNode can belong to only one parent, and it still
            // belongs to the parsed request.
            var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            if (error is not null) response["error"] = error;
            else response["result"] = result is null ? new JsonObject() : JsonSerializer.SerializeToNode(result, Protocol);

            await stdout.WriteLineAsync(response.ToJsonString()).ConfigureAwait(false);
        }
    }

    private object? Dispatch(string method, JsonNode? @params) => method switch
    {
        "initialize" => new
        {
            protocolVersion = "2024-11-05",
            capabilities = new { tools = new { } },
            serverInfo = new { name = "norlarix", version = BuildInfo.Version },
        },

        // Notifications carry no id and get no reply.
        "notifications/initialized" => null,
        "ping" => new { },

        "tools/list" => new { tools = _tools.Definitions },

        "tools/call" => _tools.Call(@params),

        _ => throw new InvalidOperationException($"Unknown method '{method}'"),
    };

    private static readonly JsonSerializerOptions Protocol = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
