/*
 * Detects Quarkus from "quarkus" in the manifest. On deep passes it runs the same @Path scan and
 * JaxRsRoutes.Extract flow as the Jakarta module, adding ApiServer evidence and endpoints. Its
 * dispatched markers add the reactive messaging annotations to the JAX-RS ones.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Java.Micronaut;

namespace NorlaRix.Core.Stacks.Java.Quarkus;

/// <summary>Quarkus: it is a runtime grafted onto Jakarta/MicroProfile, so its
/// dependency marker is the only Quarkus-specific token we need.</summary>
internal sealed class QuarkusModule : IJavaModule
{
    private static readonly DepSignal[] Signals =
    [
        new("quarkus", ProjectSurface.ApiServer, "Quarkus")
    ];

    public bool Matches(JavaContext ctx)
        => ctx.Manifest.Contains("quarkus", StringComparison.OrdinalIgnoreCase);

    public void Contribute(JavaContext ctx, JavaModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);
        if (!ctx.Deep) return;

        var endpoints = ctx.Types
            .Where(t => t.Annotations.Contains("Path"))
            .ToList();
        // With no @Path type, no surface or route is added.
        if (endpoints.Count == 0) return;

        r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High, "@Path (JAX-RS)");
        var routes = JaxRsRoutes.Extract(endpoints, ctx.Types);
        r.Endpoints.AddRange(routes);
        if (routes.Count > 0)
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{routes.Count} endpoint{(routes.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Unlike the Jakarta list, this omits HEAD and OPTIONS and adds the messaging entry points.
    /// </summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        "Path", "GET", "POST", "PUT", "DELETE", "PATCH",   // JAX-RS, shared with Jakarta
        "Incoming", "Outgoing", "ConsumeEvent",            // MicroProfile Messaging / Reactive Messaging
    ];
}
