namespace NorlaRix.Semantic.Agents;

/// <summary>Reads an agent's standard output back into the answer it carries.</summary>
public interface IAgentEnvelope
{
    AgentReply Read(string standardOutput);
}

/// <summary>The answer text (the JSON the question asked for), the model and cost the agent reported, or its error.</summary>
public sealed record AgentReply(string? Json, string? Model = null, decimal? CostUsd = null, string? Error = null);
