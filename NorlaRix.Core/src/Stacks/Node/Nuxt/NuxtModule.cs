using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Nuxt;

/// <summary>
/// Nuxt: file-based page routes (<c>pages/**/*.vue</c>) and server routes
/// (<c>server/api/**</c>, the method from a <c>.get</c>/<c>.post</c>… suffix, else ANY).
/// </summary>
internal sealed class NuxtModule : INodeModule
{
    private const int Cap = 200;

    private static readonly string[] Verbs = ["get", "post", "put", "patch", "delete", "head", "options"];

    private static readonly DepSignal[] Signals =
    [
        new DepSignal("\"nuxt\"", ProjectSurface.WebUi | ProjectSurface.ApiServer, "Nuxt"),
    ];

    public bool Matches(NodeContext ctx) =>
        ctx.PackageJson.Contains("\"nuxt\"", StringComparison.OrdinalIgnoreCase);

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (!ctx.Deep) return;

        var routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in ctx.Files)
        {
            var p = f.Path.Replace('\\', '/');
            if (After(p, "/server/api/") is { } api)
            {
                var (sub, verb) = SplitVerb(StripExtension(api));
                RouteText.AddEndpoint(r.Endpoints, routes, Cap, verb,
                    RouteText.SegmentRoute("api/" + DropIndex(sub)), "(Nuxt)", p, EndpointOrigin.Handler);
            }
            else if (f.Name.EndsWith(".vue", StringComparison.OrdinalIgnoreCase)
                     && After(p, "/pages/") is { } page && r.PageRoutes.Count < Cap)
            {
                var sub = StripExtension(page);
                var route = RouteText.SegmentRoute(DropIndex(sub));
                if (pages.Add(route))
                    r.PageRoutes.Add(new PageRoute(route, Path.GetFileNameWithoutExtension(f.Name), "Nuxt", p));
            }
        }
    }

    /// <summary><c>users/[id].get</c> → (<c>users/[id]</c>, GET); no verb suffix → ANY.</summary>
    private static (string Sub, string Verb) SplitVerb(string sub)
    {
        var dot = sub.LastIndexOf('.');
        if (dot > sub.LastIndexOf('/') && Verbs.Contains(sub[(dot + 1)..].ToLowerInvariant()))
            return (sub[..dot], sub[(dot + 1)..].ToUpperInvariant());
        return (sub, "ANY");
    }

    private static string DropIndex(string sub) =>
        sub.Equals("index", StringComparison.OrdinalIgnoreCase) ? string.Empty
        : sub.EndsWith("/index", StringComparison.OrdinalIgnoreCase) ? sub[..^"/index".Length] : sub;

    private static string? After(string path, string marker)
    {
        var i = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? path[(i + marker.Length)..] : null;
    }

    private static string StripExtension(string sub)
    {
        var dot = sub.LastIndexOf('.');
        return dot > sub.LastIndexOf('/') ? sub[..dot] : sub;
    }

    // Nuxt loads these itself; nothing in the graph calls them.
    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = ["/app.vue", "/nuxt.config.ts", "/nuxt.config.js"],
    };
}
