/*
 * Turns controller shapes and minimal-API call facts into Endpoint records for AspNetCoreModule.
 * Extract joins class and method attribute routes, and MinimalApi reads MapGet-style calls. Each
 * builds its own list and ordinal seen set and passes every candidate to RouteText.AddEndpoint
 * together with Cap.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.CSharp.AspNetCore;

/// <summary>
/// Endpoint routes from attributes and minimal-API calls — the mapping is visible by
/// construction, so this is ground truth, not inference.
/// </summary>
internal static class AspNetRoutes
{
    /// <summary>
    /// Limit passed to every AddEndpoint call. Extract also stops starting new controllers once its
    /// list reaches it.
    /// </summary>
    private const int Cap = 100;

    private static readonly Dictionary<string, string> Verbs = new(StringComparer.Ordinal)
    {
        ["HttpGet"] = "GET",
        ["HttpPost"] = "POST",
        ["HttpPut"] = "PUT",
        ["HttpDelete"] = "DELETE",
        ["HttpPatch"] = "PATCH",
        ["HttpHead"] = "HEAD",
        ["HttpOptions"] = "OPTIONS",
    };

    private static readonly Dictionary<string, string> MapVerbs = new(StringComparer.Ordinal)
    {
        ["MapGet"] = "GET",
        ["MapPost"] = "POST",
        ["MapPut"] = "PUT",
        ["MapDelete"] = "DELETE",
        ["MapPatch"] = "PATCH",
    };

    /// <summary>
    /// Route is inherited: the class route plus the method route, with [controller]
    /// and [action] expanded. <c>[HttpGet]</c> bare contributes a GET on the class route.
    /// </summary>
    public static IReadOnlyList<Endpoint> Extract(
        IReadOnlyList<TypeShape> controllers, IReadOnlyList<TypeShape> types)
    {
        List<Endpoint> endpoints = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        // Controllers in test files are skipped, and a controller with the same file path and name
        // is kept only once.
        foreach (TypeShape controller in controllers.Where(c => !TestFiles.IsTest(c.FilePath))
                                                    .DistinctBy(c => c.FilePath + "|" + c.Name))
        {
            if (endpoints.Count >= Cap)
            {
                break;
            }
            // The [controller] token takes the type name without its Controller suffix:
            // OrdersController becomes Orders, while a hub named ChatHub stays ChatHub.
            string name = controller.Name.EndsWith("Controller", StringComparison.Ordinal)
                ? controller.Name[..^"Controller".Length]
                : controller.Name;
            // Only the first Route decorator on the class is used, and without one the class route
            // is empty.
            string classRoute = controller.Decorators
                .FirstOrDefault(d => RouteText.SimpleName(d.Name) == "Route")?.PositionalString ?? string.Empty;

            // Methods are paired with a controller by file path, not by enclosing type, so every
            // method shape in that file is considered.
            foreach (TypeShape method in types.Where(t => t.Kind == SymbolKind.Method
                                                          && t.FilePath == controller.FilePath))
            {
                foreach (DecoratorShape d in method.Decorators)
                {
                    if (!Verbs.TryGetValue(RouteText.SimpleName(d.Name), out string? verb))
                    {
                        continue;
                    }
                    // For example, class route api/[controller] with [HttpGet("{id}")] on GetById
                    // in OrdersController expands to api/Orders and {id} before RouteText.Combine
                    // joins them. The handler is recorded as OrdersController.GetById.
                    string combined = RouteText.Combine(
                        Expand(classRoute, name, method.Name),
                        Expand(d.PositionalString ?? string.Empty, name, method.Name));
                    RouteText.AddEndpoint(endpoints, seen, Cap, verb, combined,
                        controller.Name + "." + method.Name, method.FilePath, EndpointOrigin.Handler);
                }
            }
        }

        return endpoints;
    }

    /// <summary>
    /// Replacement is ordinal and case-sensitive, so only the exact lowercase tokens expand.
    /// </summary>
    private static string Expand(string route, string controller, string action) =>
        route.Replace("[controller]", controller, StringComparison.Ordinal)
             .Replace("[action]", action, StringComparison.Ordinal);

    public static IReadOnlyList<Endpoint> MinimalApi(IReadOnlyList<CallFact> callSites)
    {
        List<Endpoint> endpoints = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (CallFact c in callSites)
        {
            // The route comes from the first string argument, so calls without one are skipped,
            // and the handler is recorded only as (minimal API).
            if (MapVerbs.TryGetValue(c.Method, out string? verb) && c.StringArgs.Count > 0)
            {
                RouteText.AddEndpoint(endpoints, seen, Cap, verb,
                    RouteText.RoutePath(c.StringArgs[0]), "(minimal API)", c.FilePath, EndpointOrigin.Handler);
            }
        }

        return endpoints;
    }
}
