namespace NorlaRix.Semantic.Agents.Ollama;

/// <summary>
/// A local model through <c>ollama run &lt;model&gt; --format json &lt;system prompt&gt;</c>; ollama puts the piped
/// payload before the prompt argument, and standard output is the model's JSON itself.
/// </summary>
public static class OllamaAgent
{
    /// <summary>Used when the caller names no model.</summary>
    public const string DefaultModel = "llama3.2";

    public static AgentDefinition Definition { get; } = new(
        "ollama", "Ollama", "ollama", new Invocation(), new Envelope(),
        ["/usr/local/bin", "/opt/homebrew/bin"], AgentConfidence.Low) { IsLocal = true };

    private sealed class Invocation : IAgentInvocation
    {
        public IReadOnlyList<string> BuildArguments(SemanticRequest request)
            => ["run", string.IsNullOrEmpty(request.Model) ? DefaultModel : request.Model, "--format", "json", request.SystemPrompt];
    }

    private sealed class Envelope : IAgentEnvelope
    {
        public AgentReply Read(string standardOutput) => new(standardOutput.Trim(), CostUsd: 0m);
    }
}
