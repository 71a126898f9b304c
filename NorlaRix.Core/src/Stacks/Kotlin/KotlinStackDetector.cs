/*
 * Decides whether a repository uses Kotlin and builds its StackReport by running each matching
 * Kotlin module over one shared KotlinContext and one shared KotlinModuleResult. The context
 * carries the Gradle manifest text and, in deep mode, the stripped source of the .kt files. After
 * the modules run, config findings are folded into the surfaces and entities and endpoints are
 * de-duplicated. Deep runs then add summary evidence before the report is assembled.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;
using NorlaRix.Core.Stacks.Kotlin.Android;
using NorlaRix.Core.Stacks.Kotlin.Compose;
using NorlaRix.Core.Stacks.Kotlin.Generic;
using NorlaRix.Core.Stacks.Kotlin.Ktor;

namespace NorlaRix.Core.Stacks.Kotlin;

/// <summary>
/// Kotlin — Android, Compose, Ktor and generic modules, each contributing surfaces,
/// endpoints, entities and page routes when it matches the project.
/// </summary>
public sealed class KotlinStackDetector : ILanguageStackDetector
{
    private static readonly string[] KotlinExtensions = [".kt"];
    private static readonly string[] ExtraIgnore = ["build", "buildSrc", ".gradle", ".kotlin"];

    internal static IEnumerable<InfraSeams> ModuleSeams => Modules.Select(m => m.Seams);
    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints =>
        Modules.Select(m => m.EntryPoints);
    private static readonly IKotlinModule[] Modules = [
        new AndroidModule(), new ComposeModule(), new KtorModule(), new GenericKotlinModule()
    ];

    public bool Matches(RepoScan scan) => scan.Any("*.kt") || scan.Any("*.kts");

    public IReadOnlyList<string> ExclusiveMarkers => [];

    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types, IReadOnlyList<CallFact> callSites,
        ConfigFindings config, bool deep)
    {
        // Shallow runs pass an empty file list, so modules see only the manifest, types and call
        // sites. Deep runs read .kt files, skipping the ExtraIgnore names, and strip each one with
        // SourceText.StripCode.
        var files = deep
            ? SourceWalk.Read(scan.Root, KotlinExtensions, ExtraIgnore)
                .Select(f => new ScannedFile(f.Path, SourceText.StripCode(f.Text, ".kt"))).ToList()
            : (IReadOnlyList<ScannedFile>)[];
        var ctx = new KotlinContext(scan, files, KotlinManifest.Read(scan), deep, types, callSites);
        var result = new KotlinModuleResult();
        var dispatched = new HashSet<string>(StringComparer.Ordinal);
        // Modules run in array order and all write into the same result, so a module earlier in
        // the array wins the first-occurrence de-duplication below.
        foreach (var module in Modules)
            if (module.Matches(ctx))
            {
                module.Contribute(ctx, result);
                dispatched.UnionWith(module.DispatchedMarkers);
            }

        StackShared.FoldConfig(result.Surfaces, config);
        var surfaces = result.Surfaces;
        // Entities keep the first item for each Name. Endpoints keep the first item per method,
        // route and handler, for example the key "GET /users Routing".
        var entities = result.Entities
            .GroupBy(e => e.Name).Select(g => g.First()).ToList();
        var endpoints = Distinct(result.Endpoints);
        var consumed = Distinct(result.Consumed);
        if (deep)
        {
            if (consumed.Count > 0) surfaces.Add(ProjectSurface.ApiClient, Confidence.High,
                $"{consumed.Count} consumed endpoint{Plural(consumed.Count)}");
            if (entities.Count > 0) surfaces.Add(ProjectSurface.Database, Confidence.High,
                $"{entities.Count} ORM entit{(entities.Count == 1 ? "y" : "ies")}");
        }

        // When no module reports a framework, the report falls back to the single name Kotlin.
        var frameworks = surfaces.Frameworks.Count > 0 ? surfaces.Frameworks : ["Kotlin"];
        return new StackReport("Kotlin", frameworks, surfaces.Surfaces, surfaces.Evidence, endpoints, consumed)
        {
            Entities = entities,
            PageRoutes = result.PageRoutes,
            Technologies = surfaces.Technologies,
            DispatchedMarkers = dispatched.ToArray(),
        };
    }

    private static List<Endpoint> Distinct(List<Endpoint> endpoints) =>
        endpoints.GroupBy(e => $"{e.HttpMethod} {e.Route} {e.Handler}").Select(g => g.First()).ToList();

    private static string Plural(int n) => n == 1 ? "" : "s";
}
