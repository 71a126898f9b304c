/*
 * Detects JAX-RS servers such as Jersey and RESTEasy. Matches looks for jersey, resteasy or
 * jakarta.ws.rs in the manifest. On deep passes Contribute takes every @Path type, passes them
 * with all types to JaxRsRoutes.Extract, and appends the endpoints along with a count line.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Java.Quarkus;

namespace NorlaRix.Core.Stacks.Java.Jakarta;

/// <summary>
/// Jakarta EE: JAX-RS app servers (Jersey, RESTEasy) and `@Path` resources.
/// </summary>
internal sealed class JakartaModule : IJavaModule
{
    private static readonly DepSignal[] Signals =
    [
        new("jersey", ProjectSurface.ApiServer, "Jersey"),
        new("resteasy", ProjectSurface.ApiServer, "RESTEasy"),
    ];

    public bool Matches(JavaContext ctx)
        => ctx.Manifest.Contains("jersey", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("resteasy", StringComparison.OrdinalIgnoreCase)
        || ctx.Manifest.Contains("jakarta.ws.rs", StringComparison.OrdinalIgnoreCase);

    public void Contribute(JavaContext ctx, JavaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // `@Path` is the JAX-RS class-level mark; method-level @Path ("/{id}")
        // rides along the same way a Spring @RequestMapping composes.
        var resources = ctx.Types.Where(t => t.Annotations.Contains("Path")).ToList();
        // With no @Path type, neither the surface nor any route is added.
        if (resources.Count == 0) return;

        r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High, "@Path (JAX-RS)");
        var routes = JaxRsRoutes.Extract(resources, ctx.Types);
        r.Endpoints.AddRange(routes);
        // Pluralized evidence: 1 route gives "1 endpoint" and 3 give "3 endpoints"; zero routes
        // leaves only the @Path line.
        if (routes.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{routes.Count} endpoint{(routes.Count == 1 ? "" : "s")}");
    }

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        "Path", "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS",
    ];

    public InfraSeams Seams { get; } = new()
    {
        ApiAnnotations = ["Path"],
    };
}
