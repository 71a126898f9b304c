using NorlaRix.Semantic.Agents.Claude;
using NorlaRix.Semantic.Agents.Ollama;
using NorlaRix.Semantic.Agents.Runtime;

namespace NorlaRix.Semantic.Agents;

/// <summary>
/// Static registry of every agent this helper knows how to drive, and the default discovery /
/// resolution strategy.
/// </summary>
public sealed class AgentCatalog : IAgentCatalog
{
    private readonly IExecutableEnvironment _environment;

    public AgentCatalog(IExecutableEnvironment? environment = null)
    {
        // Without an injected environment the shared system one is used; tests pass their own to
        // control which executables resolve.
        _environment = environment ?? SystemExecutableEnvironment.Instance;
    }

    /// <summary>Every agent definition this build knows about (whether or not it is installed).</summary>
    public static IReadOnlyList<AgentDefinition> Definitions { get; } =
    [
        ClaudeAgent.Definition,
        OllamaAgent.Definition,
    ];

    /// <summary>Probes for every agent's executable and returns the ones that resolve.</summary>
    public IReadOnlyList<InstalledAgent> DiscoverInstalled()
    {
        var result = new List<InstalledAgent>();
        foreach (var definition in Definitions)
        {
            var resolved = AgentExecutableResolver.Resolve(
                definition.Stem,
                OperatingSystem.IsWindows(),
                definition.ConventionalRoots,
                _environment);

            // Agents whose executable is not found are skipped, so the result may be empty.
            if (resolved.Found)
                result.Add(new InstalledAgent(definition, resolved));
        }

        return result;
    }

    /// <summary>
    /// Returns the installed agent matching <paramref name="preferredId"/> when present;
    /// otherwise the first installed agent (registry order); <c>null</c> when nothing is
    /// installed.
    /// </summary>
    public InstalledAgent? Resolve(string? preferredId)
    {
        // Every call re-probes the file system, so results reflect installs or removals made since
        // the last call.
        var installed = DiscoverInstalled();
        if (installed.Count == 0)
            return null;

        if (!string.IsNullOrEmpty(preferredId))
        {
            // Match is ordinal and case-sensitive, so a preferred id differing only in case is
            // treated as absent and falls through to the first installed agent.
            var match = installed.FirstOrDefault(a => string.Equals(a.Id, preferredId, StringComparison.Ordinal));
            if (match is not null)
                return match;
        }

        // Registry order decides the fallback: with both agents installed and no usable
        // preference, the one listed first in Definitions wins.
        return installed[0];
    }
}
