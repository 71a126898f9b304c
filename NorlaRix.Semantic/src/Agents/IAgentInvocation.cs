namespace NorlaRix.Semantic.Agents;

/// <summary>How an agent is asked one non-interactive question; the payload goes on standard input.</summary>
public interface IAgentInvocation
{
    IReadOnlyList<string> BuildArguments(SemanticRequest request);
}
