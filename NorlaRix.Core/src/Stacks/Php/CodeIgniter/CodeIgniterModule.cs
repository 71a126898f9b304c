/*
 * Recognises a CodeIgniter 4 project from its Composer manifest and, in deep mode only, reads
 * workers, route-table endpoints and filter middleware from the scanned files. One pass over the
 * files collects routes, classes implementing FilterInterface and every `extends` pair. A
 * fixed-point loop then marks subclasses of known filters as filters too, and each filter name is
 * emitted once as middleware. Seams and Config expose job base classes and config-file stems to
 * the shared PHP analysis.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Php.CodeIgniter;

/// <summary>
/// CodeIgniter 4 — routes from the central <c>$routes-&gt;get()</c> table (the dispatch source
/// of truth), workers (<c>BaseJob</c>/<c>BaseCommand</c> descendants), and middleware from
/// <c>FilterInterface</c> implementations (resolved through <c>extends</c> chains, e.g.
/// <c>ApiAuthFilter extends AuthFilter</c>).
/// </summary>
internal sealed class CodeIgniterModule : IPhpModule
{
    // Emission cap for routes.
    private const int Cap = 300;

    private static readonly PhpWorkers.Vocabulary Workers = new()
    {
        JobBases = ["BaseJob", "JobInterface"],
        CommandBases = ["BaseCommand"],
    };

    /// <summary>
    /// Groups: 1 is the verb, 3 the path, 5 the optional handler; groups 2 and 4 capture the
    /// opening quote so each string must close with that same quote. `$routes-&gt;get('users',
    /// 'Users::index')` yields get, users, Users::index.
    /// </summary>
    private static readonly Regex Route = new(
        @"\$routes->(get|post|put|patch|delete|options|head)\s*\(\s*(['""])([^'""]+)\2\s*(?:,\s*(['""])([^'""]+)\4)?",
        RegexOptions.Compiled);
    private static readonly Regex FilterImpl = new(
        @"class\s+(\w+)[^{]*\bimplements\b[^{]*\bFilterInterface\b", RegexOptions.Compiled);
    private static readonly Regex ClassExtends = new(
        @"class\s+(\w+)\s+extends\s+(\w+)", RegexOptions.Compiled);

    public bool Matches(PhpContext ctx) =>
        ctx.Composer.Contains("codeigniter4/framework", StringComparison.OrdinalIgnoreCase);

    public void Contribute(PhpContext ctx, PhpModuleResult r)
    {
        // Signals are evaluated before the Deep gate, so a shallow scan still reports the
        // framework surfaces.
        StackSignal.EvalDeps(r.Surfaces, ctx.Composer, Signals);
        if (!ctx.Deep) return;

        PhpWorkers.Detect(ctx, r, Workers);

        var seenEp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal); // implementing class → file
        var extends = new List<(string Child, string Parent, string File)>();
        foreach (var f in ctx.Files)
        {
            var text = f.Text;
            // The cap is checked once per file here; AddEndpoint is also given Cap, so a single
            // file cannot exceed it.
            if (r.Endpoints.Count < Cap && text.Contains("$routes->", StringComparison.Ordinal))
                foreach (Match m in Route.Matches(text))
                {
                    // `Users::index` becomes `Users.index`; a route whose second argument is not a
                    // quoted string, such as a closure, gets the placeholder.
                    var handler = m.Groups[5].Success ? m.Groups[5].Value.Replace("::", ".") : "(handler)";
                    RouteText.AddEndpoint(r.Endpoints, seenEp, Cap, m.Groups[1].Value.ToUpperInvariant(),
                        RouteText.RoutePath(m.Groups[3].Value), handler, f.Path, EndpointOrigin.RouteTable);
                }

            // Keyed by class name, so a same-named filter in a later file replaces the earlier
            // file path.
            if (text.Contains("FilterInterface", StringComparison.Ordinal))
                foreach (Match m in FilterImpl.Matches(text)) aliases[m.Groups[1].Value] = f.Path;
            foreach (Match m in ClassExtends.Matches(text))
                extends.Add((m.Groups[1].Value, m.Groups[2].Value, f.Path));
        }

        // Propagate filters down the extends chain: `class ApiAuthFilter extends AuthFilter`
        // is a filter because its parent implements FilterInterface.
        for (var changed = true; changed;)
        {
            // Repeats until a pass adds nothing, so a chain such as C extends B extends A resolves
            // whatever order the pairs were collected in. It ends because every changing pass adds
            // a new key from the finite pair list.
            changed = false;
            foreach (var (child, parent, file) in extends)
                if (aliases.ContainsKey(parent) && !aliases.ContainsKey(child))
                {
                    aliases[child] = file;
                    changed = true;
                }
        }

        var seenMid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in aliases)
        {
            // seenMid ignores case while aliases does not, so names differing only in case give
            // one middleware entry.
            if (!seenMid.Add(kv.Key) || r.Middleware.Count >= 200) continue;
            r.Middleware.Add(new MiddlewareInfo(kv.Key, "filter", "CodeIgniter", kv.Value));
        }
    }

    public InfraSeams Seams { get; } = new() { JobBases = ["BaseJob", "JobInterface"] };

    // Config files named after the infra seam they configure.
    public ConfigVocabulary Config { get; } = new()
    {
        SeamByFileStem = new Dictionary<string, ProjectSurface>(StringComparer.OrdinalIgnoreCase)
        {
            ["database"] = ProjectSurface.Database, ["cache"] = ProjectSurface.Cache,
            ["queue"] = ProjectSurface.Jobs, ["email"] = ProjectSurface.ApiClient,
        },
    };

    private static readonly DepSignal[] Signals =
    [
        new("codeigniter4/framework", ProjectSurface.WebUi | ProjectSurface.ApiServer, Framework: "CodeIgniter"),
    ];
}
