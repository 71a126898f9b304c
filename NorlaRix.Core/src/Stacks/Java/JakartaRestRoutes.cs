/*
 * Builds JAX-RS endpoints from resource classes and method shapes. Extract skips test files and
 * repeated resources and takes each class's @Path as its prefix. For every method shape in the
 * same file, it picks the first HTTP-verb annotation and joins the method's own @Path onto the
 * prefix through RouteText.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Java;

/// <summary>
/// Jakarta (JAX-RS) endpoint extraction: a class annotated <c>@Path("/users")</c> is a
/// RESOURCE; each method carrying an HTTP-verb annotation plus an optional <c>@Path</c>
/// is a route, joined onto the class path.
/// </summary>
internal static class JaxRsRoutes
{
    private const int Cap = 100;
    private static readonly HashSet<string> Verbs = new(StringComparer.Ordinal)
    { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" };

    public static IReadOnlyList<Endpoint> Extract(IReadOnlyList<TypeShape> resources, IReadOnlyList<TypeShape> types)
    {
        var endpoints = new List<Endpoint>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Duplicates are keyed by file and name, so a class parsed twice yields its routes once.
        foreach (var resource in resources.Where(c => !TestFiles.IsTest(c.FilePath)).DistinctBy(c => c.FilePath + "|" + c.Name))
        {
            if (endpoints.Count >= Cap) break;
            string prefix = PathOf(resource);
            foreach (var method in types.Where(t => t.Kind == SymbolKind.Method && t.FilePath == resource.FilePath))
            {
                // Only the first verb annotation counts. For example, @GET with @Path("/{id}") on
                // UserResource.get becomes GET on Combine("/users", "/{id}"), with handler
                // "UserResource.get".
                string? verb = method.Decorators.Select(d => RouteText.SimpleName(d.Name)).FirstOrDefault(Verbs.Contains);
                if (verb is null) continue;
                RouteText.AddEndpoint(endpoints, seen, Cap, verb, RouteText.Combine(prefix, MethodPath(method)),
                    $"{resource.Name}.{method.Name}", method.FilePath, EndpointOrigin.Handler);
            }
        }
        return endpoints;
    }

    private static string PathOf(TypeShape t) => t.Decorators.FirstOrDefault(d => RouteText.SimpleName(d.Name) == "Path")?.PositionalString ?? string.Empty;
    private static string MethodPath(TypeShape method) => method.Decorators.FirstOrDefault(d => RouteText.SimpleName(d.Name) == "Path")?.PositionalString ?? string.Empty;
}
