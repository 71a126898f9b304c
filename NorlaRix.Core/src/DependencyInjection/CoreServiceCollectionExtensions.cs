/*
 * Wires the core services into a Microsoft dependency-injection container for a host to build.
 * AddDallazoCore first registers one indexer factory per language pack entry, then a block of
 * plain AddSingleton services, then TryAddSingleton defaults that a host can replace by
 * registering the same service type before the call. AddDallazoFileLogging is meant to run after
 * AddDallazoCore: its ILogger<> registration comes later than the NullLogger<> default, so it is
 * the one resolved, unless the environment switch turns it off.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Advice;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.DeadCode;
using NorlaRix.Core.DataModel;
using NorlaRix.Core.Files;
using NorlaRix.Core.Frameworks;
using NorlaRix.Core.GitDiff;
using NorlaRix.Core.Git;
using NorlaRix.Core.Navigation;
using NorlaRix.Core.Indexing;
using NorlaRix.Core.Licensing;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Settings;
using NorlaRix.Core.Watching;
using NorlaRix.Core.Workspace;
using NorlaRix.Core.Diagnostics;
using NorlaRix.Core.Common;
using NorlaRix.Core.Feedback;
using NorlaRix.Core.Projects;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Core.Storage;

namespace NorlaRix.Core.DependencyInjection;

public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// AddSingleton lines always append, so calling this twice duplicates them and single-service
    /// resolution returns the last registration. TryAddSingleton lines are skipped when the service
    /// type already has any registration.
    /// </summary>
    public static IServiceCollection AddDallazoCore(this IServiceCollection services)
    {
        // Language indexers come from LanguagePack.All, not a hardcoded list.
        foreach (var pack in LanguagePack.All)
            foreach (var indexer in pack.Indexers)
                services.AddSingleton(_ => indexer());

        // Each of these is one instance per provider, created on first resolution and shared by
        // every consumer.
        services.AddSingleton<ICodeIndexService, CodeIndexService>();
        services.AddSingleton<ISymbolStoreFactory, SqliteSymbolStoreFactory>();
        services.AddSingleton<IWorkspaceService, WorkspaceService>();
        services.AddSingleton<IDataModelService, DataModelService>();
        services.AddSingleton<ICallGraphService, CallGraphService>();
        services.AddSingleton<IRelationshipService, RelationshipService>();
        services.AddSingleton<IFileGraphService, FileGraphService>();
        services.AddSingleton<IFrameworkEntryPointDetector, FrameworkEntryPointDetector>();
        services.AddSingleton<ISymbolNavigator, SymbolNavigator>();
        services.AddSingleton<IDeadCodeService, DeadCodeService>();
        services.AddSingleton<IAdviceService, AdviceService>();
        services.AddSingleton<IAdviceDismissalStore, JsonAdviceDismissalStore>();
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<IGitDiffService, GitDiffService>();
        services.AddSingleton<IBranchMountService, BranchMountService>();
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IFileWatcher, FileWatchService>();
        services.AddSingleton<IProjectStore, JsonProjectStore>();
        services.AddSingleton<IProjectManager, ProjectManager>();
        services.AddSingleton<IStackDetector, StackDetector>();
        services.AddSingleton<IContainerOverrideStore, JsonContainerOverrideStore>();
        services.AddSingleton<ContainerOverrideService>();
        services.AddSingleton<ISemanticStore, JsonSemanticStore>();

        // Registered for headless/test use. A host that registers a logging-
        // backed ILogger<T> earlier takes precedence (TryAdd).
        services.TryAddSingleton(typeof(ILogger<>), typeof(NullLogger<>));

        // One shared HttpClient with a 15-second timeout and a fixed User-Agent, created on first
        // resolution. Because it is TryAdd, a host that already registered HttpClient keeps its
        // own.
        services.TryAddSingleton(_ =>
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NorlaRix/1.0");
            return http;
        });
        services.TryAddSingleton<INetworkAvailability, SystemNetworkAvailability>();
        services.TryAddSingleton<IAuthApiClient, HttpAuthApiClient>();
        services.TryAddSingleton<IAuthService, CloudAuthService>();
        services.TryAddSingleton<IHeartbeatService, CloudHeartbeatService>();
        services.TryAddSingleton<IFeedbackService, HttpFeedbackService>();
        services.TryAddSingleton<ITokenStore, NoopTokenStore>();
        services.TryAddSingleton<IDeviceFingerprintProvider, DefaultDeviceFingerprintProvider>();
        services.TryAddSingleton<IPricingService, CloudPricingService>();
        // Built with a factory so CloudLicenseService receives whichever IAuthService and
        // IHeartbeatService won registration, host-supplied or the defaults above. Being
        // AddSingleton, it and the two gates below override any earlier host registration when
        // resolved singly.
        services.AddSingleton<ILicenseService>(sp => new CloudLicenseService(
            sp.GetRequiredService<IAuthService>(),
            sp.GetRequiredService<IHeartbeatService>()));
        services.AddSingleton<IFeatureGate, ProjectCountFeatureGate>();
        services.AddSingleton<IProjectAccess, ProjectAccess>();
        // No-op defaults: a host that launches editors, terminals or shells registers its own
        // implementations before calling AddDallazoCore.
        services.TryAddSingleton<IExternalLauncher, NoopExternalLauncher>();
        services.TryAddSingleton<IEditorCatalog, NoopEditorCatalog>();
        services.TryAddSingleton<ITerminalSessionFactory, NoopTerminalSessionFactory>();
        services.TryAddSingleton<IShellCatalog, NoopShellCatalog>();
        services.TryAddSingleton<ISystemInfoProvider, DefaultSystemInfoProvider>();

        return services;
    }

    /// <summary>
    /// Adds the file-backed ILogger&lt;T&gt; categories. Apps call this from
    /// their composition root, after AddDallazoCore and before BuildServiceProvider.
    /// The sink is AddSingleton, so disposing the root provider disposes it.
    /// Skipped entirely when DALLAZO_NO_FILE_LOG=1, so a host that opted out never
    /// writes a log file.
    /// </summary>
    public static IServiceCollection AddDallazoFileLogging(
        this IServiceCollection services, string tag, string? root = null)
    {
        // Only the exact value "1" opts out; any other value, including "true", still adds file
        // logging.
        if (Environment.GetEnvironmentVariable("DALLAZO_NO_FILE_LOG") == "1")
            return services;

        // Falls back to AppPaths.LogRoot when root is null, and the sink is created once, on first
        // resolution, with the tag passed through unchanged.
        services.AddSingleton(_ => new FileLogSink(root ?? AppPaths.LogRoot, tag));
        // Registered after AddDallazoCore's TryAdd of NullLogger, so this later registration wins
        // when ILogger<T> is resolved.
        services.AddSingleton(typeof(ILogger<>), typeof(FileLogger<>));
        return services;
    }
}
