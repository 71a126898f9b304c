using System.Text.Json;

namespace NorlaRix.Semantic.Agents.Claude;

/// <summary>
/// Claude Code in print mode: <c>claude -p --output-format json --system-prompt … [--model …]</c>, the
/// payload on standard input, one JSON result object on standard output.
/// </summary>
public static class ClaudeAgent
{
    public static AgentDefinition Definition { get; } = new(
        "claude", "Claude Code", "claude", new Invocation(), new Envelope(),
        ["~/.claude/local", "~/.local/bin"], AgentConfidence.High);

    private sealed class Invocation : IAgentInvocation
    {
        public IReadOnlyList<string> BuildArguments(SemanticRequest request)
        {
            List<string> args = ["-p", "--output-format", "json", "--max-turns", "1", "--system-prompt", request.SystemPrompt];
            if (!string.IsNullOrEmpty(request.Model)) args.AddRange(["--model", request.Model]);
            return args;
        }
    }

    /// <summary>The answer is the <c>result</c> field; <c>is_error</c>, <c>total_cost_usd</c> and the <c>modelUsage</c> keys ride beside it.</summary>
    private sealed class Envelope : IAgentEnvelope
    {
        public AgentReply Read(string standardOutput)
        {
            JsonElement root;
            try { using var doc = JsonDocument.Parse(standardOutput); root = doc.RootElement.Clone(); }
            catch (JsonException) { return new AgentReply(null); }
            if (root.ValueKind != JsonValueKind.Object) return new AgentReply(null);

            var result = root.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            decimal? cost = root.TryGetProperty("total_cost_usd", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDecimal() : null;
            var model = root.TryGetProperty("modelUsage", out var m) && m.ValueKind == JsonValueKind.Object
                ? m.EnumerateObject().Select(p => p.Name).FirstOrDefault()
                : null;

            if (root.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True)
                return new AgentReply(null, model, cost, result is { Length: > 0 } ? result : "the agent reported an error");
            return new AgentReply(result, model, cost);
        }
    }
}
