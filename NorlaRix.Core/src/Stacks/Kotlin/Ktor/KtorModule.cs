/*
 * Recognises Ktor projects from the Gradle manifest and records surfaces from dependency signals.
 * In deep mode it also turns routing-verb calls that have no receiver and a literal leading-slash
 * path into served endpoints. Seams and EntryPoints feed the detector's infrastructure lists and
 * reachability roots.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin.Ktor;

internal sealed class KtorModule : IKotlinModule
{
    private static readonly HashSet<string> Verbs = new(["get", "post", "put", "patch", "delete", "head", "options"],
        StringComparer.OrdinalIgnoreCase);

    private const int Cap = 300; // routes

    private static readonly DepSignal[] Signals =
    [
        new("ktor-server", ProjectSurface.ApiServer, "Ktor"),
        new("ktor-client", ProjectSurface.ApiClient, "Ktor Client"),
        new("ktor-server-netty", ProjectSurface.ApiServer, "Ktor"),
        new("ktor-server-auth", ProjectSurface.Auth),
        new("ktor-serialization", ProjectSurface.ApiServer),
        new("exposed", ProjectSurface.Database, "Exposed"),
    ];

    public InfraSeams Seams { get; } = new()
    {
        ApiBases = ["ApplicationCall", "Routing"],
        ExternalApiTypes = ["HttpClient"],
        AuthTypes = ["JWTPrincipal", "UserIdPrincipal", "Authentication"],
    };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        LifecycleMethods = ["module", "main"],
    };

    /// <summary>
    /// The test is a case-insensitive substring search over the whole manifest, so a coordinate
    /// such as io.ktor:ktor-server-core and a catalog alias such as ktor-client both match.
    /// </summary>
    public bool Matches(KotlinContext ctx) =>
        ctx.Manifest.Contains("io.ktor", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("ktor-", StringComparison.OrdinalIgnoreCase);

    public void Contribute(KotlinContext ctx, KotlinModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;
        var dedupe = new HashSet<string>(StringComparer.Ordinal);
        // verb("/x") {} calls without a receiver (client.get(...) is outbound, not a served route);
        // a path starting with / is the discriminator.
        foreach (var c in ctx.CallSites)
        {
            // Verb matching ignores case, so GET(...) counts the same as get(...).
            if (!Verbs.Contains(c.Method) || c.Receiver.Length > 0 || c.StringArgs.Count == 0) continue;
            if (TestFiles.IsTest(c.FilePath)) continue;
            var path = c.StringArgs[0];
            if (!path.StartsWith('/')) continue;
            // For get("/users/{id}") in Routing.kt, the endpoint is GET with the RoutePath of the
            // path and handler Routing. The dedupe set and Cap are handed to
            // RouteText.AddEndpoint.
            RouteText.AddEndpoint(r.Endpoints, dedupe, Cap, c.Method.ToUpperInvariant(),
                RouteText.RoutePath(path), Path.GetFileNameWithoutExtension(c.FilePath),
                c.FilePath, EndpointOrigin.Handler);
        }
        // The message follows the count: one route gives "1 Ktor route", three give "3 Ktor
        // routes".
        if (r.Endpoints.Count > 0) r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
            $"{r.Endpoints.Count} Ktor route{(r.Endpoints.Count == 1 ? "" : "s")}");
    }
}
