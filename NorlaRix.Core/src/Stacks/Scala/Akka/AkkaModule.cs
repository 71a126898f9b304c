using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Akka;

// A6 — Akka HTTP / Pekko HTTP. An actor surface plus, for the HTTP case,
// `path(...)` / `pathPrefix(...)` composition with HTTP-verb directives:
//
//   path("api" / "v1" / "orders") {
//     get { complete(...) }
//   }
//
// The verb and the path are separated by the enclosing directive, so the composer
// reads each verb handler's enclosing `path`s and claims them — a path claimed by an
// enclosing handler is a prefix, not a route of its own.
internal sealed class AkkaModule : IScalaModule
{
    /// <summary>
    /// Actor and stream artefacts mark MessageQueue; only the HTTP artefacts mark ApiServer.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("com.typesafe.akka", ProjectSurface.MessageQueue, "Akka"),
        new("org.apache.pekko", ProjectSurface.MessageQueue, "Pekko"),
        new("akka-actor", ProjectSurface.MessageQueue, "Akka"),
        new("akka-stream", ProjectSurface.MessageQueue, "Akka Streams"),
        new("akka-http", ProjectSurface.ApiServer, "Akka HTTP"),
        new("akka-stream-kafka", ProjectSurface.MessageQueue, "Kafka"),
        new("akka-persistence", ProjectSurface.Database, "Akka Persistence"),
        new("akka-cluster", ProjectSurface.MessageQueue, "Akka Cluster"),
        new("pekko-actor", ProjectSurface.MessageQueue, "Pekko"),
        new("pekko-stream", ProjectSurface.MessageQueue, "Pekko Streams"),
        new("pekko-http", ProjectSurface.ApiServer, "Pekko HTTP"),
        new("pekko-connectors-kafka", ProjectSurface.MessageQueue, "Kafka"),
        new("alpakka", ProjectSurface.MessageQueue, "Alpakka"),
    ];

    // Actor lifecycle hooks and message handlers the runtime calls.
    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
        ["receive", "preStart", "postStop", "preRestart", "postRestart", "onMessage", "onSignal", "createReceive"];

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["receive", "preStart", "postStop", "onMessage", "createReceive"],
    };

    // The verb directives take a block rather than being ordinary calls.
    public ReferenceVocabulary References { get; } = new()
    {
        BlockCalls = ["get", "post", "put", "patch", "delete", "head", "options"],
    };

    public InfraSeams Seams { get; } = new()
    {
        QueueTypes = ["ActorSystem", "ActorRef", "ActorContext", "TypedActorRef", "Consumer", "Producer"],
        // `path`, `get`, `post`, `complete` and the composition operators are a
        // DSL's own contribution — constructed once at the entry, invoked by the
        // rest of that one expression.
        ApiBases = ["Directives", "HttpApp"],
        // `Http()` and `Http.get` are framework plumbing, not the application's own
        // collaborators.
        ExternalApiTypes = ["Http", "HttpExt"],
        JobBases = ["Actor", "AbstractActor", "AbstractBehavior"],
    };

    /// <summary>
    /// Only these directives contribute path segments; any other enclosing call is passed over in
    /// Compose.
    /// </summary>
    private static readonly HashSet<string> PathDirectives =
        new(["path", "pathPrefix", "pathEnd", "rawPathPrefix"], StringComparer.Ordinal);

    private static readonly HashSet<string> Verbs =
        new(["get", "post", "put", "patch", "delete", "head", "options"],
            StringComparer.Ordinal);

    private const int Cap = 300;

    public bool Matches(ScalaContext ctx) =>
        ctx.Manifest.Contains("akka", StringComparison.OrdinalIgnoreCase) ||
        ctx.Manifest.Contains("pekko", StringComparison.OrdinalIgnoreCase);

    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // Gate by import — `path`, `get` and `post` are far too common a shape to
        // read a route from without it.
        var http = ScalaCalls.Gate(ctx, text =>
            text.Contains("http.scaladsl.server", StringComparison.Ordinal) ||
            text.Contains("Directives", StringComparison.Ordinal));

        // One `path("...")` call site, keyed by its location: the directive spelling
        // `path("api" / "orders")`, the `pathPrefix` spelling, and the terminal
        // `pathEnd` form.
        var byLocation = new Dictionary<(string File, int Line), CallFact>();
        // Receiver-less calls only, so `x.path(...)` is not taken as a directive; the first call
        // per file and line wins.
        foreach (var call in ctx.CallSites)
            if (PathDirectives.Contains(call.Method) && call.Receiver.Length == 0 &&
                http.Contains(call.FilePath))
                byLocation.TryAdd((call.FilePath, call.Line), call);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Filled by Compose; a path left unclaimed after the verb pass is read as a terminal route
        // below.
        var claimed = new HashSet<(string, int)>();
        // The verb pass must run before the unclaimed pass, or every prefix path would also be
        // emitted as its own route.
        foreach (var call in ctx.CallSites)
        {
            if (!Verbs.Contains(call.Method) || call.Receiver.Length > 0 ||
                !http.Contains(call.FilePath)) continue;

            var full = Compose(call, byLocation, claimed);
            if (full is null) continue;
            RouteText.AddEndpoint(r.Endpoints, seen, Cap, call.Method.ToUpperInvariant(),
                full, Path.GetFileNameWithoutExtension(call.FilePath), call.FilePath);
        }

        // Terminal directive chains — `pathEnd { complete("ok") }` — carry no verb
        // handler at all. Take what is left: an unclaimed `path(...)` is a route.
        foreach (var ((file, _), site) in byLocation)
        {
            if (claimed.Contains((file, site.Line))) continue;
            var route = ScalaCalls.PathOf(site, 0);
            // A bare root or an unreadable argument yields no route; "ANY" marks a chain with no
            // verb.
            if (route is null or "/") continue;
            RouteText.AddEndpoint(r.Endpoints, seen, Cap, "ANY", route,
                Path.GetFileNameWithoutExtension(site.FilePath), site.FilePath);
        }

        if (r.Endpoints.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{r.Endpoints.Count} HTTP directive route{(r.Endpoints.Count == 1 ? "" : "s")}");
    }

    // Folds the enclosing `path`s outermost-first, claiming each one read so the
    // caller can tell prefixes from terminal directive chains.
    private static string? Compose(CallFact verb,
        IReadOnlyDictionary<(string, int), CallFact> paths,
        HashSet<(string, int)> claimed)
    {
        var segments = new List<string>();
        var used = new List<(string, int)>();
        // Walks from the last enclosing call back to the first, so the list's order sets the
        // segment order.
        for (var i = verb.EnclosingCalls.Count - 1; i >= 0; i--)
        {
            var ancestor = verb.EnclosingCalls[i];
            var key = (verb.FilePath, ancestor.Line);
            // The key uses the ancestor's line in the verb's own file; an ancestor not indexed at
            // that line is skipped.
            if (!PathDirectives.Contains(ancestor.Method) || !paths.TryGetValue(key, out var site))
                continue;
            used.Add(key);
            var path = ScalaCalls.PathOf(site, 0);
            // Root-only or unreadable paths are still claimed but add no segment; `/api/` trims to
            // `api`.
            if (path is not null and not "/")
                segments.Add(path.Trim('/'));
        }
        // A verb inside no path directive is not a route, and nothing is claimed for it.
        if (used.Count == 0) return null;
        foreach (var key in used)
            claimed.Add(key);
        // Claimed only after a path directive was found; all-root nesting gives "/".
        return segments.Count == 0 ? "/" : RouteText.RoutePath(string.Join('/', segments));
    }
}
