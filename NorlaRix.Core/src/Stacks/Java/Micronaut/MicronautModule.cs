/*
 * Micronaut: Matches looks for "micronaut" in the manifest. On deep passes Contribute feeds
 * @Controller types to MicronautRoutes.Extract, which joins each controller's base path with verb
 * annotations on methods from the same file.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Java.Desktop.Indexer;
using NorlaRix.Core.Stacks.Java.Quarkus;

namespace NorlaRix.Core.Stacks.Java.Micronaut;

/// <summary>
/// Micronaut: <c>@Controller</c> + <c>@Get</c>/<c>@Post</c> routing.
/// </summary>
internal sealed class MicronautModule : IJavaModule
{
    private static readonly DepSignal[] Signals =
    [
        new("micronaut", ProjectSurface.ApiServer, "Micronaut")
    ];

    public bool Matches(JavaContext ctx)
        => ctx.Manifest.Contains("micronaut", StringComparison.OrdinalIgnoreCase);

    public void Contribute(JavaContext ctx, JavaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        var controllers = ctx.Types.Where(t => t.Annotations.Contains("Controller")).ToList();
        if (controllers.Count == 0) return;

        r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High, "@Controller (Micronaut)");
        var routes = MicronautRoutes.Extract(controllers, ctx.Types);
        r.Endpoints.AddRange(routes);
        if (routes.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{routes.Count} endpoint{(routes.Count == 1 ? "" : "s")}");
    }

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        "Controller", "Get", "Post", "Put", "Delete", "Patch", "Head", "Options",
    ];
}

/// <summary>
/// Micronaut <c>@Controller</c> routes: the controller's own <c>@Controller</c>
/// path plus per-method <c>@Get</c>/<c>@Post</c>/... mappings — the Spring idiom
/// with Micronaut's own annotation package.
/// </summary>
internal static class MicronautRoutes
{
    /// <summary>Enough to index a reactive API; a hard bound against a pathological tree.</summary>
    private const int Cap = 100;

    /// <summary>
    /// Verb annotation simple names, compared ordinally; the matched name is upper-cased to form
    /// the HTTP method.
    /// </summary>
    private static readonly HashSet<string> Verbs = new(StringComparer.Ordinal)
    {
        "Get", "Post", "Put", "Delete", "Patch", "Head", "Options",
    };

    /// <param name="controllers"><c>@Controller</c> types from every file.</param>
    /// <param name="types">Every parsed type, for their methods.</param>
    public static IReadOnlyList<Endpoint> Extract(
        IReadOnlyList<TypeShape> controllers, IReadOnlyList<TypeShape> types)
    {
        var endpoints = new List<Endpoint>();
        // The seen set and the cap go to RouteText.AddEndpoint on every call, so they span all
        // controllers.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Test files are skipped, and DistinctBy on file plus name keeps a controller that is
        // listed twice only once.
        foreach (var controller in controllers.Where(c => !TestFiles.IsTest(c.FilePath)).DistinctBy(c => c.FilePath + "|" + c.Name))
        {
            // Stops before scanning another controller once the list reaches Cap.
            if (endpoints.Count >= Cap) break;
            // The base path comes from the first decorator whose simple name is Controller;
            // without one it stays empty.
            var basePath = controller.Decorators.FirstOrDefault(d => RouteText.SimpleName(d.Name) == "Controller") is { } c
                ? RoutePathOf(c) : string.Empty;

            // Methods are matched to a controller by file path, not by declaring type.
            foreach (var method in types.Where(t => t.Kind == SymbolKind.Method
                                              && t.FilePath == controller.FilePath))
            {
                // Example: base "/orders" with @Get("/{id}") on method find of OrderController
                // gives GET, the result of RouteText.Combine("/orders", "/{id}"), and handler
                // "OrderController.find".
                foreach (var d in method.Decorators.Where(d => Verbs.Contains(RouteText.SimpleName(d.Name))))
                    RouteText.AddEndpoint(endpoints, seen, Cap, RouteText.SimpleName(d.Name).ToUpperInvariant(),
                        RouteText.Combine(basePath, RoutePathOf(d)),
                        $"{controller.Name}.{method.Name}", method.FilePath);
            }
        }
        return endpoints;
    }

    /// <summary>
    /// Checks in order: the positional string, then named "value", then named "uri"; if none is set
    /// the path is empty.
    /// </summary>
    private static string RoutePathOf(DecoratorShape d)
        => d.PositionalString                       // @Get("/orders")
        ?? d.NamedStrings("value").FirstOrDefault() // @Get(value = "/orders")
        ?? d.NamedStrings("uri").FirstOrDefault()   // @Get(uri = ...)
        ?? string.Empty;
}
