/*
 * Play Framework support: the module matches on Play coordinates in the manifest or on a routes
 * file found by the scan, and always scores surfaces from the dependency signals. Only on a deep
 * pass does it read routes files from disk, then source files that mention sird or SimpleRouter,
 * into one endpoint list. Both route readers share a single seen set and the same cap. It then
 * records classes and traits deriving from a known filter or action base as middleware, and adds
 * an ApiServer surface when any endpoint exists.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Play;

/// <summary>
/// Play — HTTP routes live in <c>conf/routes</c> (METHOD PATH TARGET) and are read straight from
/// disk (a <c>*.routes</c> is not a source file); <c>routing.sird</c> / <c>SimpleRouter</c> blocks
/// are read from source.
///
/// Middleware: <c>EssentialFilter</c> / <c>Filter</c> / <c>ActionBuilder</c> / <c>ActionFilter</c> /
/// <c>ActionTransformer</c> / <c>ActionRefiner</c> implementations → <c>r.Middleware</c>.
/// </summary>
internal sealed class PlayModule : IScalaModule
{
    /// <summary>
    /// Upper bound handed to both route readers for the number of endpoints they add.
    /// </summary>
    private const int Cap = 400;

    /// <summary>
    /// Compared ordinally against each base type after RouteText.SimpleName, so only these exact
    /// spellings count.
    /// </summary>
    private static readonly HashSet<string> MiddlewareBases = new(StringComparer.Ordinal)
    {
        "Filter", "EssentialFilter", "ActionBuilder", "ActionRefiner", "ActionFilter",
        "ActionTransformer", "HttpFilters", "DefaultHttpFilters",
    };

    /// <summary>
    /// Evaluated on every pass, shallow or deep, before any source is read.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("play-server", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Play Framework"),
        new("com.typesafe.play", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Play Framework"),
        new("org.playframework", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Play Framework"),
        new("sbt-play", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Play Framework"),
        new("play-slick", ProjectSurface.Database, "Play-Slick"),
        new("play-json", ProjectSurface.ApiServer),
        new("play-ws", ProjectSurface.ApiClient),
        new("play-ahc-ws", ProjectSurface.ApiClient),
        new("play-mailer", ProjectSurface.Jobs),
        new("play-redis", ProjectSurface.Cache, "Redis"),
        new("silhouette", ProjectSurface.Auth, "Silhouette"),
    ];

    /// <summary>Play's callback/handler vocabulary — these have no enclosing call, so without an
    /// entry point their handlers would be reported dead.</summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
        ["onStart", "onStop", "onError", "onClientError", "onServerError",
         "onNotFound", "onBadRequest", "invokeBlock", "filter", "refine", "configure"];

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["onStart", "onStop", "invokeBlock", "refine", "configure"],
        RouterFiles = ["/routes", "Router.scala"],
        EntryFiles = ["/Module.scala", "/ApplicationLoader.scala"],
    };

    public MarkupVocabulary Markup { get; } = new() { TemplateSuffixes = [".scala.html", ".scala.xml", ".scala.txt"] };

    public InfraSeams Seams { get; } = new()
    {
        ApiBases = ["BaseController", "AbstractController", "InjectedController", "Controller", "SimpleRouter"],
        ExternalApiTypes = ["WSClient", "StandaloneWSClient"],
        DbTypes = ["Database", "DBApi", "SlickApi", "DatabaseConfigProvider"],
        CacheTypes = ["AsyncCacheApi", "SyncCacheApi", "CacheApi"],
        AuthTypes = ["Silhouette", "AuthenticatorService"],
    };

    /// <summary>
    /// A routes file alone is enough to match, even when the manifest names none of the Play
    /// coordinates.
    /// </summary>
    public bool Matches(ScalaContext ctx)
        => ctx.Manifest.Contains("com.typesafe.play", StringComparison.OrdinalIgnoreCase)
           || ctx.Manifest.Contains("org.playframework", StringComparison.OrdinalIgnoreCase)
           || ctx.Manifest.Contains("sbt-play", StringComparison.OrdinalIgnoreCase)
           || ctx.Scan.Any("routes");

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals);
        // A shallow pass ends here, with only dependency-based surfaces recorded.
        if (!ctx.Deep) return;

        // Shared by the routes-file reader and the sird reader.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Truth 1: conf/routes files, read from disk.
        foreach (var (path, text) in ctx.Scan.ReadEach("routes", 16))
        {
            // An empty routes file yields no endpoints and no entry point.
            if (text.Length == 0) continue;
            ScalaRoutes.PlayRoutesFile(text, r.Endpoints, seen, Cap, path);
            // Every non-empty routes file becomes a config entry point, even one that produced no
            // endpoints.
            r.EntryPoints.Add(new EntryPoint(path, "config", "Play route table"));
        }

        // Truth 2: `routing.sird` route blocks.
        foreach (var file in ctx.Files)
        {
            // Case-sensitive text checks; only files that pass them are handed to the sird parser.
            if (file.Text.Contains("routing.sird", StringComparison.Ordinal)
                || file.Text.Contains("SimpleRouter", StringComparison.Ordinal))
                ScalaRoutes.SirdRoutes(file, r.Endpoints, seen, Cap);
        }

        // Middleware.
        foreach (var t in ctx.Types)
        {
            // Objects and other symbol kinds are skipped, as are types in test files.
            if (t.Kind is not (SymbolKind.Class or SymbolKind.Trait) || TestFiles.IsTest(t.FilePath)) continue;
            // The first base, in declaration order, that is in MiddlewareBases wins. A class
            // extending ActionBuilder and then ActionFilter is recorded as ActionBuilder.
            var baseName = t.BaseTypes.Select(RouteText.SimpleName).FirstOrDefault(MiddlewareBases.Contains);
            if (baseName != null) r.Middleware.Add(new MiddlewareInfo(t.Name, baseName, "Play", t.FilePath));
        }

        // Counts every endpoint in r, including any added before this call. A count of 1 gives "1
        // Play route" and 3 gives "3 Play routes".
        if (r.Endpoints.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{r.Endpoints.Count} Play route{(r.Endpoints.Count == 1 ? "" : "s")}");
    }
}
