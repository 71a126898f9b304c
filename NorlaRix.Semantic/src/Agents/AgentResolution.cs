namespace NorlaRix.Semantic.Agents;

/// <summary>How an agent's executable was found.</summary>
public enum AgentResolution
{
    NotFound,
    /// <summary>On PATH.</summary>
    Path,
    /// <summary>In one of the agent's conventional install folders.</summary>
    ConventionalRoot,
}
