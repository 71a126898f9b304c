using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>
/// Shared routing shapes for the Python web frameworks: decorator walks,
/// Django urlconfs and DRF routers, imperative <c>add_*</c> registration,
/// Starlette route objects, Tornado handler tuples and Pyramid
/// <c>config.add_route</c> calls.
/// </summary>
internal static class PythonRoutes
{
    /// <summary>
    /// Matched case-insensitively against the last dotted segment, so both app.get and router.GET
    /// count; the decorator name itself becomes the HTTP method.
    /// </summary>
    private static readonly HashSet<string> VerbDecorators = new(StringComparer.OrdinalIgnoreCase)
    {
        "get", "post", "put", "patch", "delete", "options", "head",
    };

    /// <summary>
    /// Decorators whose first argument is the path and whose remaining arguments carry the verb
    /// list.
    /// </summary>
    private static readonly HashSet<string> MethodListDecorators = new(StringComparer.OrdinalIgnoreCase)
    {
        "route", "api_route", "add_url_rule",
    };

    private static readonly HashSet<string> WebSocketDecorators = new(StringComparer.OrdinalIgnoreCase)
    {
        "websocket", "websocket_route",
    };

    /// <summary>
    /// Group 1 is the opening quote, so the closing quote must match it; group 2 is the pattern and
    /// group 3 the view argument up to the next comma or closing parenthesis. Letters before the
    /// quote allow string prefixes such as r'...'.
    /// </summary>
    private static readonly Regex DjangoUrl = new(
        @"\b(?:path|re_path|url)\s*\(\s*[a-zA-Z]*(['""])([^'""]*)\1\s*,\s*([^,\)]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Group 3 takes only a dotted identifier, so a viewset given as a call or with keyword
    /// arguments is cut at the first non-word character.
    /// </summary>
    private static readonly Regex DrfRegister = new(
        @"\.register\s*\(\s*[a-zA-Z]*(['""])([^'""]*)\1\s*,\s*([\w.]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Unlike DjangoUrl, the path needs at least one character, so an empty path string is skipped.
    /// </summary>
    private static readonly Regex AddRoute = new(
        @"\.add_(get|post|put|patch|delete|route|view)\s*\(\s*[a-zA-Z]*(['""])([^'""]+)\2(?:\s*,\s*[a-zA-Z]*(['""])([^'""]+)\4)?",
        RegexOptions.Compiled);

    /// <summary>
    /// Only the text between the first opening bracket and the first closing one is taken, so a
    /// nested bracket cuts the list short.
    /// </summary>
    private static readonly Regex MethodsKw = new(@"methods\s*=\s*[\[(]([^\])]*)[\])]",
        RegexOptions.Compiled);

    private static readonly Regex RouteObject = new(
        @"\b(Route|WebSocketRoute)\s*\(\s*[a-zA-Z]*(['""])([^'""]*)\2\s*,\s*(\w+)",
        RegexOptions.Compiled);

    /// <summary>
    /// The handler must be a single identifier ending in "Handler"; a dotted name such as
    /// module.UserHandler does not match.
    /// </summary>
    private static readonly Regex TupleRoute = new(
        @"\(\s*[a-zA-Z]*(['""])([^'""]+)\1\s*,\s*(\w+Handler)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Group 2 is the route name, which becomes the handler; group 4 is the path.
    /// </summary>
    private static readonly Regex PyramidRoute = new(
        @"\.add_route\s*\(\s*(['""])(\w+)\1\s*,\s*[a-zA-Z]*(['""])([^'""]+)\3",
        RegexOptions.Compiled);

    /// <summary>
    /// Number of characters after a Route(...) match searched for a methods= keyword. The search
    /// can run into the next route's arguments and take its verbs.
    /// </summary>
    private const int Window = 260;

    /// <summary>Starlette, Sanic and Quart — an HTTP verb, a verb list or a WebSocket decorator on the function it wraps.</summary>
    /// <param name="types">The parsed types/functions of the file.</param>
    /// <param name="into">The accumulating route list.</param>
    /// <param name="seen">Method+route already added, for de-duplication.</param>
    /// <param name="cap">The maximum number of routes to add.</param>
    public static void FromDecorators(IReadOnlyList<TypeShape> types, List<Endpoint> into,
        HashSet<string> seen, int cap)
    {
        foreach (var type in types)
        {
            // Only functions and methods carry routing decorators, and test files are skipped so
            // fixtures are not reported as routes.
            if (type.Kind is not (SymbolKind.Method or SymbolKind.Function)
                || type.Decorators.Count == 0
                || TestFiles.IsTest(type.FilePath))
            {
                continue;
            }

            foreach (var dec in type.Decorators)
            {
                // Checked before each decorator, so a function with several decorators can stop
                // partway through.
                if (into.Count >= cap) return;
                var name = LastSegment(dec.Name);
                // A decorator with no arguments is taken to mean the root path.
                var route = dec.Args.Count > 0 ? RouteText.RoutePath(dec.Args[0]) : "/";

                if (VerbDecorators.Contains(name))
                {
                    RouteText.AddEndpoint(into, seen, cap, name.ToUpperInvariant(), route, type.Name,
                        type.FilePath, EndpointOrigin.Handler, null);
                }
                else if (WebSocketDecorators.Contains(name))
                {
                    RouteText.AddEndpoint(into, seen, cap, "WS", route, type.Name,
                        type.FilePath, EndpointOrigin.Handler, null);
                }
                else if (MethodListDecorators.Contains(name))
                {
                    // Every argument after the path is joined and scanned for verbs. For example
                    // route("/x", methods=["GET","POST"]) gives GET and POST.
                    var verbs = RouteText.HttpVerbs(string.Join(",", dec.Args.Skip(1)));
                    // When no verb is found the result is a single "ANY", which is reported as
                    // GET.
                    foreach (var verb in verbs.Length == 1 && verbs[0] == "ANY" ? ["GET"] : verbs)
                    {
                        RouteText.AddEndpoint(into, seen, cap, verb, route, type.Name,
                            type.FilePath, EndpointOrigin.Handler, null);
                    }
                }
            }
        }
    }

    /// <summary>Django <c>path</c>/<c>re_path</c> entries and DRF <c>router.register</c> calls.</summary>
    /// <param name="code">The (possibly macro-generalised) source text.</param>
    /// <param name="into">The accumulating route list.</param>
    /// <param name="seen">Method+route already added, for de-duplication.</param>
    /// <param name="cap">The maximum number of routes to add.</param>
    /// <param name="sourceFile">The project-relative path of the file.</param>
    public static void DjangoUrls(string code, List<Endpoint> into, HashSet<string> seen,
        int cap, string sourceFile)
    {
        foreach (Match m in DjangoUrl.Matches(code))
        {
            // Both loops share the cap, so once Django paths fill it, DRF registrations are not
            // added at all.
            if (into.Count >= cap) return;
            var view = CleanHandler(m.Groups[3].Value);
            // CleanHandler also returns null for an empty view, which skips that entry too.
            if (view is null) continue; // include(...) routes to another urlconf, not a handler
            RouteText.AddEndpoint(into, seen, cap, "ANY", DjangoPath(m.Groups[2].Value), view,
                sourceFile, EndpointOrigin.Handler);
        }

        // One registration is expanded into the usual list/create and detail routes. For example
        // register('users', UserViewSet) gives GET and POST on /users, plus GET, PUT and DELETE on
        // /users/:id.
        foreach (Match m in DrfRegister.Matches(code))
        {
            if (into.Count >= cap) return;
            var route = DjangoPath(m.Groups[2].Value);
            var view = LastSegment(m.Groups[3].Value);
            RouteText.AddEndpoint(into, seen, cap, "GET", route, view, sourceFile, EndpointOrigin.Handler);
            RouteText.AddEndpoint(into, seen, cap, "POST", route, view, sourceFile, EndpointOrigin.Handler);
            RouteText.AddEndpoint(into, seen, cap, "GET", route + "/:id", view, sourceFile, EndpointOrigin.Handler);
            RouteText.AddEndpoint(into, seen, cap, "PUT", route + "/:id", view, sourceFile, EndpointOrigin.Handler);
            RouteText.AddEndpoint(into, seen, cap, "DELETE", route + "/:id", view, sourceFile, EndpointOrigin.Handler);
        }
    }

    /// <summary>Imperative <c>add_get</c>/<c>add_post</c>/.../<c>add_route</c>/<c>add_view</c> registration.</summary>
    /// <param name="code">The (possibly macro-generalised) source text.</param>
    /// <param name="fileStem">The handler name recorded for every route.</param>
    /// <param name="into">The accumulating route list.</param>
    /// <param name="seen">Method+route already added, for de-duplication.</param>
    /// <param name="cap">The maximum number of routes to add.</param>
    /// <param name="sourceFile">The project-relative path of the file.</param>
    public static void RegistrationCalls(string code, string fileStem, List<Endpoint> into,
        HashSet<string> seen, int cap, string sourceFile)
    {
        foreach (Match m in AddRoute.Matches(code))
        {
            if (into.Count >= cap) return;
            var method = m.Groups[1].Value.ToLowerInvariant();
            var first = m.Groups[3].Value;
            // add_route('GET', '/path') or add_route('name', '/path') carries the path second.
            var shifted = method == "route" && m.Groups[5].Success && !first.StartsWith('/');
            // add_route and add_view do not name a verb in the method, so they are recorded as
            // ANY unless a leading verb argument names one.
            var methodText = method is "route" or "view"
                ? (shifted && VerbDecorators.Contains(first) ? first.ToUpperInvariant() : "ANY")
                : method.ToUpperInvariant();
            RouteText.AddEndpoint(into, seen, cap, methodText, RouteText.RoutePath(shifted ? m.Groups[5].Value : first),
                fileStem, sourceFile, EndpointOrigin.Handler);
        }
    }

    /// <summary>Starlette <c>Route(path, handler, methods=[...])</c> and <c>WebSocketRoute(path, handler)</c>.</summary>
    /// <param name="code">The (possibly macro-generalised) source text.</param>
    /// <param name="into">The accumulating route list.</param>
    /// <param name="seen">Method+route already added, for de-duplication.</param>
    /// <param name="cap">The maximum number of routes to add.</param>
    /// <param name="sourceFile">The project-relative path of the file.</param>
    public static void RouteObjects(string code, List<Endpoint> into, HashSet<string> seen,
        int cap, string sourceFile)
    {
        foreach (Match m in RouteObject.Matches(code))
        {
            if (into.Count >= cap) return;
            var route = RouteText.RoutePath(m.Groups[3].Value);
            var handler = m.Groups[4].Value;
            if (m.Groups[1].Value == "WebSocketRoute")
            {
                RouteText.AddEndpoint(into, seen, cap, "WS", route, handler,
                    sourceFile, EndpointOrigin.Handler);
                continue;
            }

            // The length is clamped so the substring never reads past the end of the text; it is
            // zero when the match ends the file.
            var after = code.Substring(m.Index + m.Length, Math.Min(Window, code.Length - m.Index - m.Length));
            var verbs = MethodsKw.Match(after);
            // A Route without methods= is recorded as GET only.
            var methods = verbs.Success ? RouteText.HttpVerbs(verbs.Groups[1].Value) : ["GET"];
            foreach (var verb in methods)
            {
                RouteText.AddEndpoint(into, seen, cap, verb, route, handler,
                    sourceFile, EndpointOrigin.Handler);
            }
        }
    }

    /// <summary>Tornado <c>(r"/path", SomeHandler)</c> URL spec tuples.</summary>
    /// <param name="code">The (possibly macro-generalised) source text.</param>
    /// <param name="into">The accumulating route list.</param>
    /// <param name="seen">Method+route already added, for de-duplication.</param>
    /// <param name="cap">The maximum number of routes to add.</param>
    /// <param name="sourceFile">The project-relative path of the file.</param>
    public static void TupleRoutes(string code, List<Endpoint> into, HashSet<string> seen,
        int cap, string sourceFile)
    {
        foreach (Match m in TupleRoute.Matches(code))
        {
            if (into.Count >= cap) return;
            // Tornado paths are regexes, so they go through DjangoPath to turn groups into
            // parameters.
            RouteText.AddEndpoint(into, seen, cap, "ANY", DjangoPath(m.Groups[2].Value), m.Groups[3].Value,
                sourceFile, EndpointOrigin.Handler);
        }
    }

    /// <summary>Pyramid <c>config.add_route('name', '/path')</c>.</summary>
    /// <param name="code">The (possibly macro-generalised) source text.</param>
    /// <param name="into">The accumulating route list.</param>
    /// <param name="seen">Method+route already added, for de-duplication.</param>
    /// <param name="cap">The maximum number of routes to add.</param>
    /// <param name="sourceFile">The project-relative path of the file.</param>
    public static void PyramidRoutes(string code, List<Endpoint> into, HashSet<string> seen,
        int cap, string sourceFile)
    {
        foreach (Match m in PyramidRoute.Matches(code))
        {
            if (into.Count >= cap) return;
            RouteText.AddEndpoint(into, seen, cap, "ANY", RouteText.RoutePath(m.Groups[4].Value),
                m.Groups[2].Value, sourceFile, EndpointOrigin.Handler);
        }
    }

    /// <summary>Normalises a Django URL pattern: strips the regex anchors and turns groups and converters into parameters.</summary>
    /// <param name="raw">The raw pattern.</param>
    public static string DjangoPath(string raw)
    {
        // Example: "^users/(?P<pk>\d+)/?$" becomes "/users/:pk/".
        var path = raw.Trim().TrimStart('^');
        // An optional trailing slash is kept as a real slash before the anchors are trimmed away.
        if (path.EndsWith("/?$", StringComparison.Ordinal))
        {
            path = path[..^3] + "/";
        }

        path = path.TrimEnd('$', '?');
        // Named groups are replaced before bare groups, because BareGroup would also match them
        // and lose the name.
        path = NamedGroup.Replace(path, ":${name}");
        path = AngleConverter.Replace(path, ":${name}");
        path = BareGroup.Replace(path, ":param");
        // A leading slash is always added here, so the result is never empty; "" becomes "/".
        path = "/" + path.Trim('/', ' ');
        // Doubled slashes can come from the prefix added on the line above or from the raw pattern
        // itself.
        while (path.Contains("//", StringComparison.Ordinal))
        {
            path = path.Replace("//", "/");
        }

        return path.Length == 0 ? "/" : path;
    }

    private static readonly Regex NamedGroup = new(@"\(\?P<(?<name>\w+)>[^)]*\)", RegexOptions.Compiled);
    private static readonly Regex BareGroup = new(@"\([^)]*\)", RegexOptions.Compiled);
    private static readonly Regex AngleConverter = new(@"<(?:\w+:)?(?<name>\w+)>", RegexOptions.Compiled);

    /// <summary>
    /// Pulls the handler name out of a Django view argument:
    /// <c>views.UserView.as_view()</c> → <c>UserView</c>. Returns <c>null</c>
    /// for an <c>include(...)</c> — a re-mounted urlconf, not a handler.
    /// </summary>
    /// <param name="expr">The view argument expression.</param>
    private static string? CleanHandler(string expr)
    {
        var value = expr.Trim();
        // This also rejects any view whose text starts with "include", even when it is not a call.
        if (value.StartsWith("include", StringComparison.Ordinal)) return null;
        var asView = value.IndexOf(".as_view", StringComparison.Ordinal);
        // The text is cut before any call parentheses, so views.UserView.as_view(...) and
        // views.UserView() both become UserView.
        if (asView >= 0) value = value[..asView];
        var paren = value.IndexOf('(');
        if (paren >= 0) value = value[..paren];
        value = LastSegment(value.Trim());
        return value.Length > 0 ? value : null;
    }

    /// <summary>The last dotted segment of a name.</summary>
    /// <param name="dotted">The dotted name.</param>
    private static string LastSegment(string dotted)
    {
        var dot = dotted.LastIndexOf('.');
        return dot < 0 ? dotted : dotted[(dot + 1)..];
    }
}
