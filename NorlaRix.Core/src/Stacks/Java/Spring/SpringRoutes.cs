using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Java.Spring;

/// <summary>
/// Spring Boot endpoint extraction: walk each <c>@RestController</c>/<c>@Controller</c>
/// class, read its <c>@RequestMapping</c> class prefix, then each method's mapping
/// annotation and combine.
/// </summary>
internal static class SpringRoutes
{
    // Upper bound on the endpoints extracted from one repository.
    private const int Cap = 100;

    // Method annotation → HTTP verb; `@RequestMapping` is resolved via its `method=` arg.
    private static readonly Dictionary<string, string> VerbMappings = new(StringComparer.Ordinal)
    {
        ["GetMapping"] = "GET", ["PostMapping"] = "POST", ["PutMapping"] = "PUT",
        ["DeleteMapping"] = "DELETE", ["PatchMapping"] = "PATCH",
    };

    /// <summary>
    /// Endpoints are deduplicated by the shared seen set, and the Cap is checked both per
    /// controller and per add, so output stops at exactly 100.
    /// </summary>
    public static IReadOnlyList<Endpoint> Extract(IReadOnlyList<TypeShape> controllers, IReadOnlyList<TypeShape> types)
    {
        var endpoints = new List<Endpoint>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Test sources register controllers for MockMvc only — they are not the
        // served API, and live in every repo with tests. The same class parsed
        // twice must not double-count either.
        foreach (var controller in controllers.Where(c => !TestFiles.IsTest(c.FilePath)).DistinctBy(c => c.FilePath + "|" + c.Name))
        {
            if (endpoints.Count >= Cap) break;
            // Only the first class-level @RequestMapping supplies the prefix; with none, method
            // routes stand alone.
            string prefix = ClassPrefix(controller);

            foreach (var method in types.Where(t => t.Kind == SymbolKind.Method && t.FilePath == controller.FilePath))
            {
                foreach (var dec in method.Decorators)
                {
                    var simple = RouteText.SimpleName(dec.Name);
                    // One method with several mapping annotations yields one endpoint per
                    // annotation.
                    if (VerbMappings.TryGetValue(simple, out var verb))
                        Add(endpoints, seen, verb!, prefix, RoutePathOf(dec), $"{controller.Name}.{method.Name}", method.FilePath);
                    else if (simple == "RequestMapping")
                        foreach (var v in RequestVerbs(dec))
                            Add(endpoints, seen, v, prefix, RoutePathOf(dec), $"{controller.Name}.{method.Name}", method.FilePath);
                }
            }
        }
        return endpoints;
    }

    private static string ClassPrefix(TypeShape controller)
    {
        foreach (var d in controller.Decorators)
            if (RouteText.SimpleName(d.Name) == "RequestMapping") return RoutePathOf(d);
        return string.Empty;
    }

    // Positional first (`@GetMapping("/x")` / `@RequestMapping({"/a","/b"})`), then named `value=`/`path=`.
    private static string RoutePathOf(DecoratorShape d)
        => d.PositionalString ?? d.NamedStrings("value").FirstOrDefault() ?? d.NamedStrings("path").FirstOrDefault() ?? string.Empty;

    // `@RequestMapping(method = RequestMethod.GET)` → GET; absent → a catch-all method.
    private static string[] RequestVerbs(DecoratorShape d)
    {
        var named = d.NamedStrings("method");
        // Example: method = {GET, POST} becomes the string "GET,POST" and then two verbs; with no
        // method argument it becomes the single verb "ANY".
        return named.Count > 0 ? RouteText.HttpVerbs(string.Join(",", named)) : ["ANY"];
    }

    private static void Add(List<Endpoint> into, HashSet<string> seen, string verb, string prefix, string route, string handler, string sourceFile)
    {
        // Checked here as well as in AddEndpoint, so the RequestMapping loop can't push past the
        // cap between the per-controller checks.
        if (into.Count >= Cap) return;
        RouteText.AddEndpoint(into, seen, Cap, verb, RouteText.Combine(prefix, route), handler, sourceFile, EndpointOrigin.Handler);
    }
}
