/*
 * Detects a Scala project and builds its StackReport. Detect reads Scala sources only in deep mode
 * and bundles them with the manifest text, type shapes and call sites into one ScalaContext. It
 * then runs each module whose Matches accepts that context, in array order, and all of them write
 * into one shared ScalaModuleResult. Afterwards config findings are folded into the surfaces and
 * duplicates are dropped, keeping the first. In deep mode, counts of consumed endpoints, entities
 * and filters also become surface evidence.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;
using NorlaRix.Core.Stacks.Scala.Akka;
using NorlaRix.Core.Stacks.Scala.Generic;
using NorlaRix.Core.Stacks.Scala.Http4s;
using NorlaRix.Core.Stacks.Scala.Orm;
using NorlaRix.Core.Stacks.Scala.Play;
using NorlaRix.Core.Stacks.Scala.Scalatra;
using NorlaRix.Core.Stacks.Scala.Spark;
using NorlaRix.Core.Stacks.Scala.Tapir;

namespace NorlaRix.Core.Stacks.Scala;

/// <summary>
/// Scala (sbt/Mill): framework-native routes, infra surfaces, and the ORM
/// entity model. Every matching module in <see cref="Modules"/> contributes;
/// module order decides which duplicate endpoint, entity or middleware is
/// kept (first wins). Without a detected framework the report falls back to
/// the language itself.
/// </summary>
public sealed class ScalaStackDetector : ILanguageStackDetector
{
    /// <summary>
    /// Mill-style .sc sources are walked alongside .scala files.
    /// </summary>
    private static readonly string[] ScalaExtensions = [".scala", ".sc"];
    /// <summary>
    /// Directory names skipped during the source walk: sbt's build output and build-definition
    /// folders.
    /// </summary>
    private static readonly string[] ExtraIgnore = ["target", "project"];

    /// <summary>
    /// Order is significant: deduplication keeps the first item, so entries from earlier modules
    /// such as Play beat later ones. GenericScalaModule is last, so its items survive only where no
    /// earlier module used the same key.
    /// </summary>
    private static readonly IScalaModule[] Modules =
    [
        new PlayModule(),
        new Http4sModule(),
        new AkkaModule(),
        new TapirModule(),
        new ScalatraModule(),
        new SlickModule(),
        new QuillModule(),
        new SqlModule(),
        new SparkModule(),
        new GenericScalaModule(),
    ];

    /// <summary>Each registered module's seam ownership, in module order.</summary>
    internal static IEnumerable<InfraSeams> ModuleSeams =>
        Modules.Select(m => m.Seams);

    /// <summary>Each registered module's entry-point and reference-vocabulary projection.</summary>
    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints =>
        Modules.Select(m => m.EntryPoints);

    /// <summary>
    /// Like the other projections, this reads every registered module and does not check whether
    /// the module matches a repository.
    /// </summary>
    internal static IEnumerable<ReferenceVocabulary> ModuleReferences =>
        Modules.Select(m => m.References);

    /// <summary>Each registered module's markup vocabulary.</summary>
    internal static IEnumerable<MarkupVocabulary> ModuleMarkup =>
        Modules.Select(m => m.Markup);

    /// <summary>
    /// A single loose .scala file is enough for a match, so a build file is not required.
    /// </summary>
    public bool Matches(RepoScan scan)
        => scan.Any("build.sbt") || scan.Any("build.sc") || scan.Any("*.sbt") || scan.Any("*.scala");

    public IReadOnlyList<string> ExclusiveMarkers => ["build.sbt", "build.sc"];

    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types, IReadOnlyList<CallFact> callSites,
        ConfigFindings config, bool deep)
    {
        // In non-deep mode the file list is empty, so modules can only use the manifest, type
        // shapes and call sites. Every file, including .sc files, is stripped using the .scala
        // rules.
        IReadOnlyList<ScannedFile> files = deep
            ? SourceWalk.Read(scan.Root, ScalaExtensions, ExtraIgnore, 2500, 12)
                .Select(f => new ScannedFile(f.Path, SourceText.StripCode(f.Text, ".scala")))
                .ToList()
            : Array.Empty<ScannedFile>();

        // The manifest is read once here and shared by every module.
        var ctx = new ScalaContext(scan, files, ScalaManifest.Read(scan), deep, types, callSites);
        var result = new ScalaModuleResult();
        // Markers from all matching modules are unioned, so a marker reported twice appears once.
        var dispatched = new HashSet<string>(StringComparer.Ordinal);
        foreach (var module in Modules)
        {
            // A module that does not match contributes nothing, not even its dispatched markers.
            if (!module.Matches(ctx)) continue;
            module.Contribute(ctx, result);
            dispatched.UnionWith(module.DispatchedMarkers);
        }

        StackShared.FoldConfig(result.Surfaces, config);
        var acc = result.Surfaces;
        // Entities are deduplicated by name only, so two entities with the same name collapse into
        // the first one in module order.
        var entities = result.Entities.GroupBy(e => e.Name).Select(g => g.First()).ToList();
        // Endpoints count as duplicates only when HttpMethod, Route and Handler are all equal.
        var endpoints = Distinct(result.Endpoints);
        var consumed = Distinct(result.Consumed);
        var middleware = result.Middleware.GroupBy(m => m.Name).Select(g => g.First()).ToList();

        // In non-deep mode these lists are still returned in the report but add no surface
        // evidence.
        if (deep)
        {
            // For example, 1 gives "1 consumed endpoint" and 3 gives "3 consumed endpoints".
            if (consumed.Count > 0)
                acc.Add(ProjectSurface.ApiClient, Confidence.High, $"{consumed.Count} consumed endpoint{Plural(consumed.Count)}");
            if (entities.Count > 0)
                acc.Add(ProjectSurface.Database, Confidence.High, $"{entities.Count} ORM entit{(entities.Count == 1 ? "y" : "ies")}");
            // Filters are recorded at Medium confidence, not the High used for clients and
            // entities.
            if (middleware.Count > 0)
                acc.Add(ProjectSurface.ApiServer, Confidence.Medium, $"{middleware.Count} pipeline filter{Plural(middleware.Count)}");
        }

        // When no module recorded a framework, the report lists the language "Scala" instead.
        IReadOnlyList<string> frameworks = acc.Frameworks.Count > 0 ? acc.Frameworks : new[] { "Scala" };
        // EntryPoints are passed through as collected, without deduplication.
        return new StackReport("Scala", frameworks, acc.Surfaces, acc.Evidence, endpoints, consumed)
        {
            Middleware = middleware,
            Entities = entities,
            EntryPoints = result.EntryPoints,
            Technologies = acc.Technologies,
            DispatchedMarkers = dispatched.ToArray(),
        };
    }

    /// <summary>
    /// The grouping key joins the three fields with spaces, for example "GET /users
    /// UserController.list".
    /// </summary>
    private static List<Endpoint> Distinct(List<Endpoint> endpoints)
        => endpoints.GroupBy(e => $"{e.HttpMethod} {e.Route} {e.Handler}").Select(g => g.First()).ToList();

    /// <summary>
    /// Returns "s" for every count except 1, but the callers only reach it with counts above zero.
    /// </summary>
    private static string Plural(int n) => n == 1 ? "" : "s";
}
