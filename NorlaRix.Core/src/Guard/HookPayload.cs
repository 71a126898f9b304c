using System.Text.Json;

namespace NorlaRix.Core.Guard;

/// <summary>The fields a PreToolUse hook for a search-like call needs.</summary>
public sealed record HookPayload(
    string SessionId,
    string ToolName,
    string Pattern,
    string? SearchPath,
    string? PermissionMode,
    string? AgentId)
{
    /// <summary>The agent is planning; the forcing gate disables itself.</summary>
    public bool IsPlanMode => string.Equals(PermissionMode, "plan", StringComparison.Ordinal);

    /// <summary>
    /// Any event a parent's own action caused, whether a subagent ran it or a command it
    /// ran did. Checked first, always.
    /// </summary>
    public bool IsSubagent => !string.IsNullOrEmpty(AgentId);

    /// <summary>
    /// Null when the stdin payload isn't usable: empty, malformed JSON, not a tool-use event, or
    /// no pattern. Either way the hook must step aside and let the search run.
    /// </summary>
    public static HookPayload? Read(TextReader stdin)
    {
        var raw = stdin.ReadToEnd();
        if (string.IsNullOrWhiteSpace(raw)) return null;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            var toolName = Str(root, "tool_name");
            if (toolName is null) return null;

            // tool_input must be a JSON object, or there is no pattern to read.
            if (!root.TryGetProperty("tool_input", out var input) || input.ValueKind != JsonValueKind.Object)
                return null;

            var pattern = Str(input, "pattern");
            // A whitespace-only pattern counts as no pattern.
            if (string.IsNullOrWhiteSpace(pattern)) return null;

            // A missing session id doesn't reject the event; it is recorded as "unknown".
            return new HookPayload(
                SessionId: Str(root, "session_id") ?? "unknown",
                ToolName: toolName,
                Pattern: pattern,
                SearchPath: Str(input, "path"),
                PermissionMode: Str(root, "permission_mode"),
                AgentId: Str(root, "agent_id"));
        }
        catch (JsonException)
        {
            // Malformed JSON steps aside like any other unusable payload rather than blocking the
            // search.
            return null;
        }
    }

    /// <summary>
    /// A property that is absent, JSON null or not a string reads as null, so a numeric agent_id
    /// leaves IsSubagent false.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
