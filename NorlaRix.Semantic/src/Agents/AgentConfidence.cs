namespace NorlaRix.Semantic.Agents;

/// <summary>How well an agent's answers are known to hold to the strict JSON the questions ask for.</summary>
public enum AgentConfidence
{
    /// <summary>A hosted frontier model: the first choice.</summary>
    High,
    /// <summary>A local model: answers vary with the model the user has pulled.</summary>
    Low,
}
