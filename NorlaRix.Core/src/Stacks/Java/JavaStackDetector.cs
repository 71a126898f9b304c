using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Stacks.Config;

namespace NorlaRix.Core.Stacks.Java;

/// <summary>
/// Detects the Java ecosystem and lets each framework module (Spring, Quarkus,
/// Micronaut, Jakarta, Desktop, generic Java) add its own surfaces, endpoints,
/// middleware and entities to the report.
/// </summary>
public sealed class JavaStackDetector : ILanguageStackDetector
{
    // The per-framework modules (Spring / Quarkus / Micronaut / Jakarta / Desktop /
    // Generic). Their dispatched annotations and seam declarations are gathered into
    // the aggregates below.
    private static readonly IJavaModule[] Modules =
    [
        new Spring.SpringModule(),
        new Quarkus.QuarkusModule(),
        new Micronaut.MicronautModule(),
        new Jakarta.JakartaModule(),
        new Desktop.DesktopModule(),
        new Generic.GenericJavaModule(),
    ];

    /// <summary>
    /// Each property yields one entry per module in the order of Modules, including modules whose
    /// Matches would be false for a given repo.
    /// </summary>
    internal static IEnumerable<InfraSeams> ModuleSeams => Modules.Select(m => m.Seams);
    internal static IEnumerable<IReadOnlyCollection<string>> ModuleNonPivots => Modules.Select(m => m.NonPivotMethods);
    internal static IEnumerable<IReadOnlyCollection<string>> ModuleStdlib => Modules.Select(m => m.StdlibMethods);
    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints => Modules.Select(m => m.EntryPoints);
    internal static IEnumerable<MarkupVocabulary> ModuleMarkup => Modules.Select(m => m.Markup);
    internal static IEnumerable<ReferenceVocabulary> ModuleReferences => Modules.Select(m => m.References);

    /// <summary>
    /// Any Maven or Gradle build file is enough to run this detector; deciding which frameworks
    /// apply is left to each module's own Matches.
    /// </summary>
    public bool Matches(RepoScan scan) => scan.Any("pom.xml") || scan.Any("*.gradle") || scan.Any("build.gradle.kts");

    // Maven is a real build marker. `build.gradle` is deliberately NOT exclusive: Android
    // apps carry one too while being their own detector's domain.
    public IReadOnlyList<string> ExclusiveMarkers => ["pom.xml"];

    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types, IReadOnlyList<CallFact> callSites, ConfigFindings config, bool deep)
    {
        // Modules match on this manifest text by substring, so every dependency check is a
        // case-insensitive Contains, not a parsed coordinate.
        string manifest = ManifestParser.Jvm(scan).MatchText;
        // Only types from .java files reach the modules; types from other JVM sources in the same
        // scan are filtered out here.
        var javaTypes = types.Where(t => t.FilePath.EndsWith(".java", StringComparison.OrdinalIgnoreCase)).ToList();
        var ctx = new JavaContext(scan, javaTypes, manifest, deep);
        var result = new JavaModuleResult();

        // Annotations a module consumed explicitly own their framework's declaration, so
        // the type inventory doesn't mine them twice.
        var dispatched = new HashSet<string>(StringComparer.Ordinal);
        // Every matching module contributes, so one repo can report Spring and Jakarta together;
        // the generic module sits last in the array and runs after the framework modules.
        foreach (var module in Modules)
        {
            if (!module.Matches(ctx)) continue;
            module.Contribute(ctx, result);
            dispatched.UnionWith(module.DispatchedMarkers);
        }

        // Config findings are folded in after all modules, so they add to the surfaces the modules
        // already accumulated.
        StackShared.FoldConfig(result.Surfaces, config);

        // Identical routes from overlapping detectors collapse to one.
        var endpoints = Dedup(result.Endpoints);
        // An entity mapped twice — by @Entity on the concrete class and @MappedSuperclass
        // on its parent — is one table. Keyed by name alone.
        var entities = result.Entities.GroupBy(e => e.Name).Select(g => g.First()).ToList();

        // With no framework named by any module the report still lists "Java", so the frameworks
        // list is never empty.
        return new StackReport(
            "Java",
            result.Surfaces.Frameworks.Count > 0 ? result.Surfaces.Frameworks : new[] { "Java" },
            result.Surfaces.Surfaces,
            result.Surfaces.Evidence,
            endpoints,
            Array.Empty<Endpoint>())
        { Middleware = result.Middleware, Entities = entities, Technologies = result.Surfaces.Technologies, DispatchedMarkers = dispatched.ToArray() };
    }

    /// <summary>
    /// First occurrence wins and order is preserved; "get /x" and "GET /x" count as the same key
    /// because the comparer ignores case.
    /// </summary>
    private static List<Endpoint> Dedup(List<Endpoint> endpoints)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Endpoint>(endpoints.Count);
        foreach (var e in endpoints)
            if (seen.Add(e.HttpMethod + " " + e.Route)) result.Add(e);
        return result;
    }
}
