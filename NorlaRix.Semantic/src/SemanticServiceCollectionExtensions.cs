/*
 * Registers the semantic layer as singletons: the system executable environment, the agent
 * catalogue, the process runner, AgentSemanticProvider as ISemanticProvider, and the three task
 * services. It returns the collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Semantic.Agents;
using NorlaRix.Semantic.Agents.Runtime;
using NorlaRix.Semantic.Processes;
using NorlaRix.Semantic.Tasks.AppFeatures;
using NorlaRix.Semantic.Tasks.AppGuidance;
using NorlaRix.Semantic.Tasks.AppIdentity;

namespace NorlaRix.Semantic;

public static class SemanticServiceCollectionExtensions
{
    /// <summary>The agent catalogue, the process runner, the provider over them and the three semantic services.</summary>
    public static IServiceCollection AddDallazoSemantic(this IServiceCollection services)
    {
        // The existing Instance is registered because the constructor is private.
        services.AddSingleton<IExecutableEnvironment>(SystemExecutableEnvironment.Instance);
        services.AddSingleton<IAgentCatalog, AgentCatalog>();
        services.AddSingleton<ProcessRunner>();
        services.AddSingleton<ISemanticProvider, AgentSemanticProvider>();
        services.AddSingleton<AppIdentityService>();
        services.AddSingleton<AppFeaturesService>();
        services.AddSingleton<AppGuidanceService>();
        return services;
    }
}
