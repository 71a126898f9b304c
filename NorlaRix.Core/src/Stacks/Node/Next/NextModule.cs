/*
 * Detects a Next.js project from package.json and, on a deep scan, sorts every file by name and
 * path into API endpoints or page routes. Files named route.* under app/ give one endpoint per
 * exported verb function. Files under pages/api/ give endpoints whose verbs come from req.method
 * comparisons. page.* files under app/ and .tsx/.jsx files under pages/ become page routes. Paths
 * use forward slashes and are cut after the first marker folder before RouteText.SegmentRoute
 * builds the route.
 */
using NorlaRix.Core.Models;
using System.Text.RegularExpressions;

namespace NorlaRix.Core.Stacks.Node.Next;

/// <summary>
/// Next.js: App Router route handlers (method = exported verb, route from path), Pages API
/// routes (method from <c>req.method</c>), app/pages marker files, and deps signals.
/// </summary>
internal sealed class NextModule : INodeModule
{
    /// <summary>
    /// Limit for both the endpoint list and the page route list; once endpoints reach it, the whole
    /// file walk ends.
    /// </summary>
    private const int Cap = 200;

    /// <summary>
    /// Case-sensitive, so only upper-case exports such as `export async function GET` or `export
    /// const POST` count, and `function get` does not.
    /// </summary>
    private static readonly Regex ExportedVerb = new(
        @"export\s+(?:async\s+)?(?:function|const|let|var)\s+(GET|POST|PUT|DELETE|PATCH|HEAD|OPTIONS)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Ignores case and accepts == or ===, so `request.method === 'post'` yields POST after
    /// upper-casing.
    /// </summary>
    private static readonly Regex ReqMethod = new(
        @"req(?:uest)?\.method\s*===?\s*['""](GET|POST|PUT|DELETE|PATCH|HEAD|OPTIONS)['""]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly DepSignal[] Signals = new[]
    {
        new DepSignal("\"next\"", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Next.js"),
        new DepSignal("\"next-auth\"", ProjectSurface.Auth, "NextAuth"),
    };

    /// <summary>
    /// The closing quote means "next-auth" alone does not match, because its quote follows "auth"
    /// rather than "next".
    /// </summary>
    public bool Matches(NodeContext ctx) =>
        ctx.PackageJson.Contains("\"next\"", StringComparison.OrdinalIgnoreCase);

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // Both sets ignore case, so routes differing only in letter case are kept once.
        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pageRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ctx.Files)
        {
            // Checked before each file, so page routes in later files are skipped too once the
            // endpoint list is full.
            if (r.Endpoints.Count >= Cap) return;
            // Backslashes become forward slashes so the /app/ and /pages/ markers match Windows
            // paths as well.
            var p = f.Path.Replace('\\', '/');
            switch (f.Name)
            {
                // App Router: app/**/route.{ts,js} exporting verbs.
                case "route.ts": case "route.js": case "route.tsx": case "route.jsx":
                {
                    var sub = After(p, "/app/");
                    if (sub == null) break;
                    // Example: src/app/users/[id]/route.ts gives sub users/[id]/route.ts, trimmed
                    // to users/[id] before SegmentRoute.
                    var route = RouteText.SegmentRoute(TrimLastSegment(sub));
                    // A route file with no matching export adds no endpoint.
                    foreach (var verb in ExportedVerbs(f.Text))
                        RouteText.AddEndpoint(r.Endpoints, routes, Cap, verb, route, "(Next.js)",
                            p, EndpointOrigin.Handler);
                    break;
                }
                // Pages API: pages/api/**.
                default:
                    // Tested first so files under pages/api never become page components; a file
                    // named route.* is still taken by the case above even there.
                    if (Contains(p, "/pages/api/")) NextPages(p, f.Text, r.Endpoints, routes);
                    // App Router route components: **/app/**/page.{tsx,jsx,ts,js}.
                    else if (f.Name is "page.tsx" or "page.jsx" or "page.ts" or "page.js")
                        PageRoute(p, "/app/", dropFile: true, r.PageRoutes, pageRoutes);
                    // Pages Router components: **/pages/**/*.{tsx,jsx} — `_app`/`_document`
                    // wrappers and `api/` (already handled above) aren't route components.
                    else if (Contains(p, "/pages/") && !Contains(p, "/pages/api/")
                             && !f.Name.StartsWith('_')
                             && (f.Name.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
                                 || f.Name.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase)))
                        PageRoute(p, "/pages/", dropFile: false, r.PageRoutes, pageRoutes);
                    break;
            }
        }
    }

    private static void NextPages(string path, string text, List<Endpoint> into,
        HashSet<string> routes)
    {
        var sub = After(path, "/pages/api/");
        if (sub == null) return;
        var no = StripExtension(sub);
        // Example: pages/api/users/index.ts gives users/index, then users, so the route is
        // SegmentRoute("api/users"); pages/api/index.ts gives "api/".
        if (no.EndsWith("/index", StringComparison.OrdinalIgnoreCase)) no = no[..^"/index".Length];
        else if (no.Equals("index", StringComparison.OrdinalIgnoreCase)) no = string.Empty;
        var route = RouteText.SegmentRoute("api/" + no);

        var methods = ReqMethods(text);
        // With no req.method comparison the handler is recorded once under the verb ANY.
        if (methods.Count == 0)
            RouteText.AddEndpoint(into, routes, Cap, "ANY", route, "(Next.js)", path,
                EndpointOrigin.Handler);
        else
            foreach (var m in methods)
                RouteText.AddEndpoint(into, routes, Cap, m, route, "(Next.js)", path,
                    EndpointOrigin.Handler);
    }

    /// <summary>Next.js page route from <c>…/app/**/page.*</c> (<paramref name="dropFile"/> = true)
    /// or <c>…/pages/**/*.*</c> (false). The module is the directory path (app) or the file
    /// name (pages); dynamic segments (<c>[id]</c>, <c>[...slug]</c>) are already in
    /// <c>:a</c>/<c>:a*</c> form.</summary>
    private static void PageRoute(string path, string marker, bool dropFile,
        List<PageRoute> into, HashSet<string> seen)
    {
        // The cap here counts page routes only; a path without the marker adds nothing.
        if (into.Count >= Cap || After(path, marker) is not { } sub) return;
        var slash = sub.LastIndexOf('/');
        string module;
        if (dropFile)                       // app/**/page.* → the directory is the route
        {
            module = slash > 0 ? sub[..slash] : "index";
            sub = slash < 0 ? string.Empty : sub[..slash];
        }
        else                                // pages/**/file.* → the file name is the route
        {
            var dot = sub.LastIndexOf('.');
            module = dot > slash ? sub[(slash + 1)..dot] : sub;
            sub = dot > slash ? sub[..dot] : sub;
            if (sub.EndsWith("/index", StringComparison.OrdinalIgnoreCase)) sub = sub[..^"/index".Length];
            else if (sub.Equals("index", StringComparison.OrdinalIgnoreCase)) sub = string.Empty;
        }
        var route = RouteText.SegmentRoute(sub);
        // An empty module name, left by a bare extension file name, falls back to index.
        var moduleName = module.Length == 0 ? "index" : module;
        // Keyed on route plus module, ignoring case, so the same page seen twice is added once.
        if (seen.Add(route + " " + moduleName))
            into.Add(new PageRoute(route, moduleName, "Next.js", path));
    }

    private static IReadOnlyList<string> ExportedVerbs(string src)
    {
        var verbs = new List<string>();
        foreach (Match m in ExportedVerb.Matches(src))
        {
            var v = m.Groups[1].Value.ToUpperInvariant();
            // Keeps each verb once, in first-seen order; ReqMethods does the same.
            if (!verbs.Contains(v)) verbs.Add(v);
        }
        return verbs;
    }

    private static IReadOnlyList<string> ReqMethods(string src)
    {
        var verbs = new List<string>();
        foreach (Match m in ReqMethod.Matches(src))
        {
            var v = m.Groups[1].Value.ToUpperInvariant();
            if (!verbs.Contains(v)) verbs.Add(v);
        }
        return verbs;
    }

    /// <summary>Portion after the first <paramref name="marker"/> (ordinal-ignore-case), or null.</summary>
    private static string? After(string path, string marker)
    {
        var i = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // Cuts at the first occurrence, so for a/app/b/app/c with marker /app/ the result is
        // b/app/c.
        return i >= 0 ? path[(i + marker.Length)..] : null;
    }

    /// <summary>Drop the last segment (<c>/route.ts</c> → directory sub path).</summary>
    private static string TrimLastSegment(string sub)
    {
        var slash = sub.LastIndexOf('/');
        // A sub path with no slash is a file at the marker root, so the directory part is empty.
        return slash >= 0 ? sub[..slash] : string.Empty;
    }

    private static string StripExtension(string sub)
    {
        var dot = sub.LastIndexOf('.');
        var slash = sub.LastIndexOf('/');
        return dot > slash ? sub[..dot] : sub;
    }

    private static bool Contains(string path, string frag) =>
        path.Contains(frag, StringComparison.OrdinalIgnoreCase);

    // Next invokes these by convention, with no caller in our graph.
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = ["/pages/_app.tsx", "/pages/_app.jsx", "/pages/_app.ts", "/pages/_app.js",
                      "/pages/_document.tsx", "/pages/_document.jsx", "/pages/_document.ts",
                      "/pages/_document.js"],
    };
}
