/*
 * Reports Slim from the composer dependencies, then in deep mode builds endpoints from extracted
 * call sites and middleware from type shapes. A call on a $-variable whose method is an HTTP verb
 * registers that verb with its first string argument as the path. A "map" call turns its remaining
 * string arguments into a verb list. Each endpoint's handler is the calling file's name without
 * extension, and one shared seen set plus a 300 cap bound the list. Types whose base types include
 * MiddlewareInterface become PSR-15 middleware, deduplicated by name.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.Slim;

/// <summary>
/// Slim PHP micro-framework on Composer (<c>slim/slim</c>). Routes are literal method calls
/// (<c>$app->get('/path', …)</c> / <c>$group->map([...], '/path')</c>), so the paths are read off the
/// call sites' string arguments. Types implementing the PSR-15 <c>MiddlewareInterface</c> are
/// reported as middleware.
/// </summary>
internal sealed class SlimModule : IPhpModule
{
    private const int Cap = 300;

    /// <summary>
    /// Lookup is case-insensitive, and the method name is upper-cased when it is stored.
    /// </summary>
    private static readonly HashSet<string> Verbs = new(StringComparer.OrdinalIgnoreCase)
    { "get", "post", "put", "patch", "delete", "options", "any" };

    private static readonly DepSignal[] Signals =
    [
        new("slim/slim", ProjectSurface.ApiServer, "Slim"),
    ];

    public bool Matches(PhpContext ctx) =>
        ctx.Composer.Contains("slim/slim", StringComparison.OrdinalIgnoreCase);

    public void Contribute(PhpContext ctx, PhpModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Composer, Signals, Confidence.High);
        if (!ctx.Deep)
        {
            return;
        }

        // Endpoints off literal route-registrar calls.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only calls on variable receivers such as $app or $group that have at least one string
        // argument are considered.
        foreach (CallFact f in ctx.CallSites.Where(c => c.Receiver.StartsWith('$') && c.StringArgs.Count > 0))
        {
            // Stops scanning call sites as soon as the endpoint cap is reached.
            if (r.Endpoints.Count >= Cap)
            {
                break;
            }
            if (Verbs.Contains(f.Method))
            {
                string p = f.StringArgs[0];
                // The path must start with '/', so a call such as $cache->get('key') is not taken
                // for a route.
                if (p.StartsWith('/'))
                {
                    RouteText.AddEndpoint(r.Endpoints, seen, Cap, f.Method.ToUpperInvariant(), RouteText.RoutePath(p),
                        Stem(f.FilePath), f.FilePath, EndpointOrigin.Handler);
                }
            }
            else if (f.Method.Equals("map", StringComparison.OrdinalIgnoreCase))
            {
                // The first string starting with '/' is the path, and every other string is a
                // verb: for StringArgs ["GET", "POST", "/users"], the joined text "GET,POST"
                // yields two endpoints.
                string? p = f.StringArgs.FirstOrDefault(s => s.StartsWith('/'));
                if (p is not null)
                {
                    string verbs = string.Join(",", f.StringArgs.Where(s => !s.StartsWith('/')));
                    foreach (string v in RouteText.HttpVerbs(verbs))
                    {
                        RouteText.AddEndpoint(r.Endpoints, seen, Cap, v, RouteText.RoutePath(p), Stem(f.FilePath),
                            f.FilePath, EndpointOrigin.Handler);
                    }
                }
            }
        }

        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Base type names are compared through RouteText.SimpleName against "MiddlewareInterface".
        foreach (TypeShape t in ctx.Types
                     .Where(t => t.BaseTypes.Any(b => RouteText.SimpleName(b) == "MiddlewareInterface")))
        {
            // Deduplicates by type name and stops adding middleware at 200 entries.
            if (known.Add(t.Name) && r.Middleware.Count < 200)
            {
                r.Middleware.Add(new MiddlewareInfo(t.Name, "middleware", "PSR-15", t.FilePath));
            }
        }
    }

    /// <summary>
    /// The file name without its extension, e.g. "routes.php" gives "routes", which is used as the
    /// endpoint's handler label.
    /// </summary>
    private static string Stem(string path) => Path.GetFileNameWithoutExtension(path);
}
