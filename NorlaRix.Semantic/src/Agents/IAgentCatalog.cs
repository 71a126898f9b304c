namespace NorlaRix.Semantic.Agents;

/// <summary>Which agents this machine has, and which one a question goes to.</summary>
public interface IAgentCatalog
{
    IReadOnlyList<InstalledAgent> DiscoverInstalled();

    InstalledAgent? Resolve(string? preferredId);
}
