/*
 * Detects the Dart stack and reports its surfaces. It first evaluates pubspec dependency signals
 * and config findings. In deep mode it then walks the call sites once, skipping generated and test
 * files. Route calls become page routes, HTTP-verb calls on known client receivers become consumed
 * endpoints, and annotated types become data entities through DartEntities. Each non-empty result
 * adds a High-confidence surface with a counted evidence line. The static seam and entry-point
 * tables describe Dart type names, lifecycle methods and file suffixes.
 */
using System.Linq;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Config;
using F = NorlaRix.Core.Models.ProjectSurface;

namespace NorlaRix.Core.Stacks.Dart;

/// <summary>
/// Dart: reads <c>pubspec.yaml</c> for framework signals and, in <i>deep</i> mode, surfaces
/// navigation calls with string-literal route paths (e.g. <c>context.goNamed('/home')</c>),
/// HTTP-verb invocations with string-literal path arguments (e.g. <c>dio.get('/users')</c>)
/// and annotated data entities.
/// </summary>
public sealed class DartStackDetector : ILanguageStackDetector
{
    /// <summary>
    /// Caps both the route list and the consumed-endpoint list at 300 each. Entities use their own
    /// limit of 200.
    /// </summary>
    private const int Cap = 300;

    /// <summary>
    /// A repository with .dart sources but no pubspec.yaml still matches.
    /// </summary>
    public bool Matches(RepoScan scan) => scan.Any("pubspec.yaml") || scan.Any("*.dart");
    public IReadOnlyList<string> ExclusiveMarkers => ["pubspec.yaml"];

    // UI ─ :flutter: → MobileUi + DesktopUi. Routers (:go_router:/:auto_route:/:beamer:) and state
    //    management (:riverpod:/:bloc:/:provider:/:get: (GetX)/:mobx:/:redux:) → MobileUi.
    //    :get_it: → no surface.
    // HTTP ─ :dio:/:http:/:chopper:/:retrofit:/:graphql_flutter: → ApiClient.
    // DB ─  :sqflite:/:drift:/:hive:/:hive_flutter:/:isar:/:objectbox:/:shared_preferences:/
    //    :cloud_firestore: → Database.
    // Auth ─ :firebase_auth:/:google_sign_in: → Auth. :firebase_storage: → ObjectStorage.
    // Queue ─ :firebase_messaging: → MessageQueue (cloud messaging).
    // Jobs ─ :workmanager: → Jobs.
    // Server:  :shelf:/:serverpod:/:dart_frog: → ApiServer (Dart-on-server).
    // CLI ─    :args: → Cli (Dart powers command-line dev tools).

    private static readonly DepSignal[] Signals =
    {
        // UI framework
        new(":flutter:", F.DesktopUi | F.MobileUi, "Flutter"),
        new(":go_router:", F.MobileUi, "GoRouter"),
        new(":auto_route:", F.MobileUi, "AutoRoute"),
        new(":beamer:", F.MobileUi, "Beamer"),
        new(":flutter_riverpod:", F.MobileUi, "Riverpod"),
        new(":hooks_riverpod:", F.MobileUi, "Riverpod"),
        new(":riverpod:", F.MobileUi, "Riverpod"),
        new(":flutter_bloc:", F.MobileUi, "BLoC"),
        new(":bloc:", F.MobileUi, "BLoC"),
        new(":provider:", F.MobileUi, "Provider"),
        new(":get:", F.MobileUi, "GetX"),
        new(":flutter_mobx:", F.MobileUi, "MobX"),
        new(":mobx:", F.MobileUi, "MobX"),
        new(":flutter_redux:", F.MobileUi, "Redux"),
        new(":redux:", F.MobileUi, "Redux"),
        new(":get_it:", F.None),
        // HTTP clients
        new(":dio:", F.ApiClient, "Dio"),
        new(":http:", F.ApiClient),
        new(":chopper:", F.ApiClient, "Chopper"),
        new(":retrofit:", F.ApiClient, "Retrofit"),
        new(":graphql_flutter:", F.ApiClient, "GraphQL"),
        // DB libs
        new(":sqflite:", F.Database, "SQLite"),
        new(":drift:", F.Database, "Drift"),
        new(":hive:", F.Database, "Hive"),
        new(":hive_flutter:", F.Database, "Hive"),
        new(":isar:", F.Database, "Isar"),
        new(":objectbox:", F.Database, "ObjectBox"),
        new(":shared_preferences:", F.Database),
        new(":cloud_firestore:", F.Database, "Firestore"),
        // Auth / storage / queue
        new(":firebase_auth:", F.Auth, "Firebase Auth"),
        new(":firebase_storage:", F.ObjectStorage, "Firebase Storage"),
        new(":firebase_messaging:", F.MessageQueue, "Firebase Messaging"),
        new(":google_sign_in:", F.Auth),
        // Jobs / server / CLI
        new(":workmanager:", F.Jobs),
        new(":shelf:", F.ApiServer, "Shelf"),
        new(":serverpod:", F.ApiServer, "Serverpod"),
        new(":dart_frog:", F.ApiServer, "Dart Frog"),
        new(":args:", F.Cli),
    };

    public StackReport Detect(RepoScan scan, IReadOnlyList<TypeShape> types,
        IReadOnlyList<CallFact> callSites, ConfigFindings config, bool deep)
    {
        var pubspec = ManifestParser.Pubspec(scan).MatchText;
        var surfaces = new SurfaceAccumulator();
        // Dependency signals are scored at High confidence against the pubspec text before config
        // findings are folded into the same accumulator.
        StackSignal.EvalDeps(surfaces, pubspec, Signals, Confidence.High);
        StackShared.FoldConfig(surfaces, config);

        var routes = new List<PageRoute>();
        var consumed = new List<Endpoint>();
        var entities = new List<DataEntity>();
        if (deep)
        {
            // Routes and endpoints keep separate ordinal sets. The same path string can then
            // appear once as a route and once as an endpoint, and a case difference such as
            // "/Home" versus "/home" counts as distinct.
            var routeKeys = new HashSet<string>(StringComparer.Ordinal);
            var consumedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var call in callSites)
            {
                // The skip happens before both extractors, so generated sidecars and test files
                // add neither routes nor endpoints.
                if (IsGeneratedDart(call.FilePath) || TestFiles.IsTest(call.FilePath)) continue;
                ExtractRoute(call, routes, routeKeys);
                ExtractConsumed(call, consumed, consumedKeys);
            }
            // The evidence text is pluralised by count, for example "1 route" but "3 routes".
            if (routes.Count > 0) surfaces.Add(ProjectSurface.MobileUi, Confidence.High, $"{routes.Count} route{(routes.Count == 1 ? "" : "s")}");
            if (consumed.Count > 0) surfaces.Add(ProjectSurface.ApiClient, Confidence.High, $"{consumed.Count} consumed endpoint{(consumed.Count == 1 ? "" : "s")}");
            // Every type is passed in. DartEntities applies its own candidate, test and
            // generated-file filters and stops at 200.
            DartEntities.Extract(types, entities, 200);
            if (entities.Count > 0) surfaces.Add(ProjectSurface.Database, Confidence.High, $"{entities.Count} data entit{(entities.Count == 1 ? "y" : "ies")}");
        }

        // When no framework name was recorded, the report lists just "Dart".
        var frameworks = surfaces.Frameworks.Count > 0 ? surfaces.Frameworks : new[] { "Dart" };
        // No served endpoints are reported for Dart. Only consumed calls go into the endpoint
        // slot.
        return new StackReport("Dart", frameworks, surfaces.Surfaces, surfaces.Evidence, Array.Empty<Endpoint>(), consumed)
        {
            PageRoutes = routes,
            Entities = entities,
            Technologies = surfaces.Technologies,
            DispatchedMarkers = Dispatched,
        };
    }

    private static readonly string[] DartExtensions = [".dart"];
    private static readonly string[] ExtraIgnore = ["windows", "linux", "macos", "ios", "android", "web", ".dart_tool"];
    /// <summary>
    /// Names of Flutter lifecycle callbacks and entry functions that the framework or runtime
    /// invokes by name rather than project code. They are reported as DispatchedMarkers.
    /// </summary>
    private static readonly string[] Dispatched = ["build", "createState", "initState", "dispose", "didChangeDependencies",
        "didUpdateWidget", "setState", "createElement", "toString", "debugFillProperties",
        "main", "runApp", "onGenerateRoute", "onUnknownRoute"];
    /// <summary>
    /// Matching ignores case, so a "GET" method would match. ExtractConsumed uppercases the verb
    /// anyway.
    /// </summary>
    private static readonly HashSet<string> HttpVerbs = new(StringComparer.OrdinalIgnoreCase) {
        "get", "post", "put", "patch", "delete", "head"};
    /// <summary>
    /// The receiver must equal one of these names, ignoring case. A get call on a receiver named,
    /// for example, repository is ignored even if it wraps an HTTP client.
    /// </summary>
    private static readonly HashSet<string> HttpClients = new(StringComparer.OrdinalIgnoreCase) {
        "dio", "_dio", "http", "_http", "client", "_client", "api", "_api", "apiClient", "httpClient"};

    /// <summary>
    /// Type names grouped by infrastructure kind, with widget base classes listed as UI bases.
    /// </summary>
    internal static IEnumerable<InfraSeams> ModuleSeams =>
    [
        new InfraSeams
        {
            DbTypes = ["Database", "SharedPreferences", "FirebaseFirestore", "Isar", "SqfliteDatabase"],
            ExternalApiTypes = ["Dio", "Client", "HttpClient", "Response"],
            AuthTypes = ["FirebaseAuth", "GoogleSignIn"],
            StorageTypes = ["FirebaseStorage"],
            QueueTypes = ["FirebaseMessaging"],
            UiBases = ["StatelessWidget", "StatefulWidget", "InheritedWidget"],
        },
    ];

    internal static IEnumerable<FrameworkEntryPoints> ModuleEntryPoints =>
    [
        new FrameworkEntryPoints
        {
            // The lifecycle names repeat the first six Dispatched entries. The file entries are
            // written with a leading slash before the file name.
            LifecycleMethods = ["build", "createState", "initState", "dispose", "didChangeDependencies", "didUpdateWidget"],
            EntryFiles = ["/main.dart"],
            RouterFiles = ["/router.dart", "/routes.dart", "/app_router.dart"],
        },
    ];

    /// <summary>Skip Dart's generated-sidecar files (freezed, JSON, router codegen,
    /// DI containers), each a mirror of a source declaration rather than evidence of
    /// independent behavior.</summary>
    private static bool IsGeneratedDart(string path)
    {
        // Only the file name is tested, with a case-insensitive suffix check. This also covers
        // .gr.dart and .config.dart, which the entity extractor's own generated check does not.
        var name = Path.GetFileName(path);
        return name.EndsWith(".g.dart", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".freezed.dart", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".gr.dart", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".config.dart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any method ending in "Route" (case-sensitive) qualifies, as does any pushNamed or
    /// pushReplacementNamed prefix, which covers pushNamedAndRemoveUntil. goNamed and replaceNamed
    /// are matched exactly.
    /// </summary>
    private static bool IsRouteCall(CallFact call) => call.Method.EndsWith("Route", StringComparison.Ordinal)
        || call.Method.StartsWith("pushNamed", StringComparison.Ordinal)
        || call.Method.StartsWith("pushReplacementNamed", StringComparison.Ordinal)
        || call.Method is "goNamed" or "pushNamed" or "replaceNamed";

    // ── Deep mode: routes ───────────────────────────────────────────────────
    private static void ExtractRoute(CallFact call, List<PageRoute> into, HashSet<string> seen)
    {
        // The cap check comes first, so calls after the 300th route are ignored cheaply.
        if (into.Count >= Cap || !IsRouteCall(call)) return;
        var raw = call.StringArgs.Count > 0 ? call.StringArgs[0] : null;
        // Only the first string argument is read. Empty text or text containing a space, such as
        // 'Go home', is not taken as a route.
        if (string.IsNullOrEmpty(raw) || raw.Contains(' ')) return;
        var path = RouteText.RoutePath(raw);
        // A normalised path of one character, such as "/", is dropped, and duplicates are rejected
        // by the seen set. The owner is the enclosing full name, or the file name without
        // extension when that is empty. Every route is labelled "GoRouter", even one from
        // pushNamed.
        if (path.Length > 1 && seen.Add(path)) into.Add(new PageRoute(path, call.EnclosingFullName is { Length: > 0 } e ? e : Path.GetFileNameWithoutExtension(call.FilePath), "GoRouter", call.FilePath));
    }

    // ── Deep mode: consumed HTTP (dio.get('/users')) ────────────────────────
    private static void ExtractConsumed(CallFact call, List<Endpoint> into, HashSet<string> seen)
    {
        // Three conditions must all hold: a known HTTP verb, a known client receiver, and at least
        // one string argument.
        if (!HttpVerbs.Contains(call.Method) || !HttpClients.Contains(call.Receiver) || call.StringArgs.Count == 0) return;
        var raw = call.StringArgs[0];
        if (!raw.StartsWith('/') && !raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
        var parts = ConsumedUrl.Split(raw);
        // The URL is split, its path part normalised, and the prefix re-attached. The verb is
        // uppercased, so dio.get('/users') is recorded as a GET on the normalised '/users'. The
        // entry is owned by the file name and tagged Handler, and it is capped at 300 through
        // AddEndpoint.
        RouteText.AddEndpoint(into, seen, Cap, call.Method.ToUpperInvariant(), parts.Prefix + RouteText.RoutePath(parts.Path),
            Path.GetFileNameWithoutExtension(call.FilePath), call.FilePath, EndpointOrigin.Handler);
    }
}
