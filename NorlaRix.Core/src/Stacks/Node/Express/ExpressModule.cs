/*
 * Maps Express-style server code to endpoint and middleware rows. Needles in package.json decide
 * whether the module applies and which server surface is signalled. A deep pass then scans each
 * source file with regexes for verb calls, chained route() calls, object-style route() calls and
 * use() calls. Router mount prefixes are collected from every file before the per-file loop, since
 * a router can be mounted in a different file from its routes. A small character scanner splits a
 * verb call's arguments at top-level commas, taking the last as the handler and earlier ones as
 * route middleware.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorlaRix.Core.Common;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Node.Express;

/// <summary>
/// Express / Fastify / Koa / hapi. The security and flow signal is route-to-handler mapping, so a
/// deep pass binds each verb-call with its middleware chain and a named handler, mounted prefixes
/// included. A route whose handler is not a plain name is listed under the file's stem, and
/// <c>use</c> calls that are not router mounts are listed as middleware.
/// </summary>
internal sealed class ExpressModule : INodeModule
{
    /// <summary>
    /// Upper bound on stored endpoints and on middleware rows.
    /// </summary>
    private const int Cap = 300;
    /// <summary>
    /// How many characters past a call's start the argument scanners read before giving up.
    /// </summary>
    private const int ArgScanLimit = 600;

    /// <summary>
    /// The leading dotted name of an argument, e.g. auth.required from auth.required({ role:
    /// 'admin' }).
    /// </summary>
    private static readonly Regex LeadIdent = new(@"^([A-Za-z_$][\w.$]*)", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the receiver and group 4 the path literal. Any identifier ending in Router or
    /// router, such as userRouter, is also accepted as a receiver. The match ends at the path's
    /// closing quote.
    /// </summary>
    private static readonly Regex VerbRoute = new(
        @"\b(app|application|router|route|server|fastify|srv|\w*[Rr]outer)\s*\.\s*(get|post|put|delete|patch|all|head|options)\s*\(\s*(['""`])([^'""`\n]+)\3",
        RegexOptions.Compiled);

    private static readonly Regex ChainedRoute = new(
        @"\b(app|application|router|route|server|\w*[Rr]outer)\s*\.\s*route\s*\(\s*(['""`])([^'""`\n]+)\2\s*\)",
        RegexOptions.Compiled);

    /// <summary>
    /// The \G anchors the match at the start position passed to Match, so a link counts only if it
    /// begins right where the previous call's arguments ended.
    /// </summary>
    private static readonly Regex ChainLink = new(
        @"\G\s*\.\s*(get|post|put|delete|patch|all|head|options)\s*\(",
        RegexOptions.Compiled);

    /// <summary>
    /// The whole argument must be a plain or dotted identifier, e.g. userController.list; an inline
    /// (req, res) =&gt; ... fails.
    /// </summary>
    private static readonly Regex IdentArg = new(@"^[A-Za-z_$][\w.$]*$", RegexOptions.Compiled);

    /// <summary>
    /// Group 3 is the optional mount path and group 4 the first identifier after it, so
    /// app.use('/api', apiRouter) gives /api and apiRouter. Only app, application, router and
    /// server receivers match.
    /// </summary>
    private static readonly Regex Use = new(
        @"\b(app|application|router|server)\s*\.\s*use\s*\(\s*(?:(['""`])([^'""`\n]+)\2\s*,\s*)?([A-Za-z_$][\w.$]*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Object-form routes. The [^{}] body means an object with nested braces, such as an inline
    /// schema, does not match.
    /// </summary>
    private static readonly Regex RouteObject = new(
        @"\.route\s*\(\s*\{([^{}]*)\}",
        RegexOptions.Compiled);

    /// <summary>
    /// An array value yields its first method, e.g. method: ['GET', 'POST'] gives GET.
    /// </summary>
    private static readonly Regex MethodField = new(@"method\s*:\s*(?:\[\s*)?(['""`])([A-Za-z]+)\1", RegexOptions.Compiled);

    private static readonly Regex PathField = new(@"(?:url|path)\s*:\s*(['""`])([^'""`\n]+)\1", RegexOptions.Compiled);

    // Static file and body middleware need no row; they carry nothing about app behaviour.
    private static readonly HashSet<string> IgnoredUse = new(StringComparer.OrdinalIgnoreCase)
    {
        "express.static", "express.json", "express.urlencoded", "express.raw", "express.text",
    };

    private static readonly DepSignal[] Signals =
    {
        new("\"express\"", ProjectSurface.ApiServer, "Express"),
        new("\"fastify\"", ProjectSurface.ApiServer, "Fastify"),
        new("\"koa\"", ProjectSurface.ApiServer, "Koa"),
        new("\"@hapi/hapi\"", ProjectSurface.ApiServer, "hapi"),
        new("\"@hono/", ProjectSurface.ApiServer, "Hono"),
        new("\"hono\"", ProjectSurface.ApiServer, "Hono"),
    };

    public bool Matches(NodeContext ctx)
        => Has(ctx, "\"express\"") || Has(ctx, "\"koa\"") || Has(ctx, "\"fastify\"")
        || Has(ctx, "\"@hapi/hapi\"") || Has(ctx, "\"hono\"") || Has(ctx, "\"@hono/");

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (!ctx.Deep)
        {
            return;
        }

        // Both sets live across every file. seenMw keys are name|scope, so one middleware on two
        // routes gives two rows.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenMw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Must run before the per-file loop, because a router's routes can be read before the file
        // that mounts it.
        var mounts = MountPrefixes(ctx.Files);
        var modules = ModuleBindings.ByPath(ctx.Files);
        foreach (var file in ctx.Files)
        {
            // Once the cap is reached, the remaining files are not scanned.
            if (r.Endpoints.Count >= Cap)
            {
                return;
            }

            string text = file.Text;
            // A file is scanned only if one of these four substrings appears in it.
            if (!text.Contains(".get(", StringComparison.Ordinal)
                && !text.Contains(".post(", StringComparison.Ordinal)
                && !text.Contains(".use(", StringComparison.Ordinal)
                && !text.Contains(".route(", StringComparison.Ordinal))
            {
                continue;
            }

            // The file stem stands in for a handler that is not a plain name.
            string file0 = file.Stem;
            foreach (Match match in VerbRoute.Matches(text))
            {
                string method = match.Groups[2].Value.ToUpperInvariant();
                if (method == "ALL")
                {
                    method = "ANY";
                }

                string local = match.Groups[1].Value;
                // Mounts are looked up by the receiver's variable name across all files.
                // app.use('/users', userRouter) elsewhere and userRouter.get('/:id') here are
                // joined by RouteText.Combine, and an unmounted receiver gets an empty prefix.
                string route = RouteText.Combine(mounts.GetValueOrDefault(local, string.Empty), match.Groups[4].Value);
                // Scanning starts just after the path's closing quote. For ", auth, ctrl.list)"
                // the arguments are an empty one, auth and ctrl.list, so ctrl.list is the handler
                // and auth the route middleware.
                string? handler = RouteHandler(text, match.Index + match.Length);
                (EndpointOrigin origin, string? handlerFile) = HandlerOrigin(handler, file, modules);
                RouteText.AddEndpoint(r.Endpoints, seen, Cap, method, route, handler ?? file0, file.Path, origin, handlerFile);

                foreach (string middleware in RouteMiddleware(text, match.Index + match.Length))
                {
                    // Route middleware is scoped to the normalised route path.
                    string scope = "route:" + RouteText.RoutePath(route);
                    if (!IgnoredUse.Contains(middleware) && seenMw.Add(middleware + "|" + scope) && r.Middleware.Count < Cap)
                    {
                        r.Middleware.Add(new MiddlewareInfo(middleware, scope, "Express", file.Path));
                    }
                }
            }

            foreach (Match match in ChainedRoute.Matches(text))
            {
                string route = RouteText.Combine(mounts.GetValueOrDefault(match.Groups[1].Value, string.Empty), match.Groups[3].Value);
                // Each .get(...) or .post(...) link chained onto route('/x') yields its verb and
                // the position just inside its parentheses, and all share the one path.
                foreach ((string method, int argsFrom) in ChainedVerbs(text, match.Index + match.Length))
                {
                    string? handler = RouteHandler(text, argsFrom);
                    (EndpointOrigin origin, string? handlerFile) = HandlerOrigin(handler, file, modules);
                    RouteText.AddEndpoint(r.Endpoints, seen, Cap, method, route, handler ?? file0, file.Path, origin, handlerFile);
                    foreach (string middleware in RouteMiddleware(text, argsFrom))
                    {
                        string scope = "route:" + RouteText.RoutePath(route);
                        if (!IgnoredUse.Contains(middleware) && seenMw.Add(middleware + "|" + scope) && r.Middleware.Count < Cap)
                        {
                            r.Middleware.Add(new MiddlewareInfo(middleware, scope, "Express", file.Path));
                        }
                    }
                }
            }

            // Object-form routes carry no handler reference here, so the file stem names them and
            // no mount prefix is applied.
            foreach (Match match in RouteObject.Matches(text))
            {
                string inner = match.Groups[1].Value;
                Match path = PathField.Match(inner);
                if (!path.Success)
                {
                    continue;
                }

                Match method = MethodField.Match(inner);
                // A missing method field records the route as ANY.
                string verb = method.Success ? method.Groups[2].Value.ToUpperInvariant() : "ANY";
                RouteText.AddEndpoint(r.Endpoints, seen, Cap, verb, RouteText.RoutePath(path.Groups[2].Value), file0, file.Path);
            }

            foreach (Match match in Use.Matches(text))
            {
                string middleware = match.Groups[4].Value;
                // A use call that names a router with a path is a mount already captured by
                // MountPrefixes, not a middleware row.
                if (middleware.Length == 0 || IgnoredUse.Contains(middleware) || IsRouterMount(middleware, match.Groups[3].Success))
                {
                    continue;
                }

                // Without a path literal the middleware applies to everything and is scoped
                // global.
                string scope = match.Groups[3].Success ? "route:" + RouteText.RoutePath(match.Groups[3].Value) : "global";
                if (seenMw.Add(middleware + "|" + scope) && r.Middleware.Count < Cap)
                {
                    r.Middleware.Add(new MiddlewareInfo(middleware, scope, "Express", file.Path));
                }
            }
        }
    }

    // app.use('/prefix', someRouter) — a name that is a router by convention is a mount, not
    // a middleware worth listing.
    private static Dictionary<string, string> MountPrefixes(IReadOnlyList<SourceFile> sources)
    {
        // Keyed by the router's variable name; when one name is mounted more than once, the last
        // use call in file order wins.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in sources)
        {
            if (!file.Text.Contains(".use(", StringComparison.Ordinal))
            {
                continue;
            }

            foreach (Match match in Use.Matches(file.Text))
            {
                if (match.Groups[3].Success && IsRouterMount(match.Groups[4].Value, hasPath: true))
                {
                    map[match.Groups[4].Value] = match.Groups[3].Value;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Needs both a path literal and a router-like name. app.use('/api', apiRoutes) is a mount,
    /// while app.use('/api', authMiddleware) is not.
    /// </summary>
    private static bool IsRouterMount(string name, bool hasPath)
        => hasPath && (name.EndsWith("Router", StringComparison.Ordinal)
            || name.EndsWith("router", StringComparison.Ordinal)
            || name.EndsWith("Routes", StringComparison.Ordinal)
            || name.EndsWith("routes", StringComparison.Ordinal));

    // The handler is the last argument believable as a function reference: a verb call can pass
    // schema, middleware, then handler, and a handler that is an inline function names none.
    private static string? RouteHandler(string src, int from)
    {
        // Blank arguments, such as the empty one before the first comma after a path literal, are
        // passed over.
        string? last = RouteArgs(src, from).LastOrDefault(a => a.Trim().Length > 0)?.Trim();
        // A dotted reference counts as a name. An inline function gives null, and the caller falls
        // back to the file stem.
        return last != null && IdentArg.IsMatch(last) ? last : null;
    }

    /// <summary>Tag a handler imported from another file with that file.</summary>
    private static (EndpointOrigin Origin, string? HandlerFile) HandlerOrigin(
        string? named, SourceFile file, IReadOnlyDictionary<string, SourceFile> byPath)
    {
        if (named == null)
        {
            return (EndpointOrigin.Handler, null);
        }

        // Only the part before the first dot is resolved, e.g. userController from
        // userController.list, since that is the imported binding.
        int dot = named.IndexOf('.');
        string ns = dot > 0 ? named[..dot] : named;
        string? source = ModuleBindings.SourceOf(file, ns, byPath);
        // A handler bound in the same file, compared by JoinKey, is not tagged with a file.
        if (source is { Length: > 0 } && !string.Equals(PathPolicy.JoinKey(source), PathPolicy.JoinKey(file.Path), StringComparison.Ordinal))
        {
            return (EndpointOrigin.RouteTable, source);
        }

        return (EndpointOrigin.Handler, null);
    }

    // Every argument before the handler, named by its leading identifier.
    private static IEnumerable<string> RouteMiddleware(string src, int from)
    {
        List<string> args = RouteArgs(src, from);
        // When no argument is non-blank, handlerAt is -1 and the loop does not run.
        int handlerAt = args.FindLastIndex(a => a.Trim().Length > 0);
        // The last non-blank argument is the handler, so it is excluded; an argument with no
        // leading identifier, such as an inline object, yields nothing.
        for (int i = 0; i < handlerAt; i++)
        {
            Match lead = LeadIdent.Match(args[i].Trim());
            if (lead is { Success: true })
            {
                yield return lead.Groups[1].Value;
            }
        }
    }

    // The argument list of a verb call, split at top-level commas; strings and nested brackets
    // are walked over whole, so a middleware option object never splits a name it contains.
    private static List<string> RouteArgs(string src, int from)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        // If ArgScanLimit is reached before the closing bracket, the argument in progress is not
        // added.
        for (int i = from; i < src.Length && i - from < ArgScanLimit; i++)
        {
            char c = src[i];
            if (c is '"' or '\'' or '`')
            {
                // A quoted span is copied whole, up to the next identical quote character. An
                // unterminated quote stops the scan and drops the argument in progress.
                int end = src.IndexOf(c, i + 1);
                if (end < 0)
                {
                    break;
                }

                current.Append(src, i, end - i + 1);
                i = end;
                continue;
            }

            if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}')
            {
                // A closer at depth 0 is the call's own closing parenthesis, so it completes the
                // last argument and ends the list.
                if (depth == 0)
                {
                    args.Add(current.ToString());
                    break;
                }

                depth--;
            }
            else if (c == ',' && depth == 0)
            {
                // A comma at depth 0 separates arguments; commas inside nested brackets stay in
                // the current argument.
                args.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        return args;
    }

    // route('/x').get(...).post(...) — every link names its verb; '\G' anchors at the cursor.
    private static IEnumerable<(string Verb, int ArgsFrom)> ChainedVerbs(string src, int from)
    {
        int pos = from;
        while (pos < src.Length)
        {
            Match link = ChainLink.Match(src, pos);
            // Any text other than whitespace before the next .verb( ends the chain.
            if (!link.Success || link.Index != pos)
            {
                yield break;
            }

            int argsFrom = link.Index + link.Length;
            string method = link.Groups[1].Value.ToUpperInvariant();
            yield return (method == "ALL" ? "ANY" : method, argsFrom);
            // Jumps past this link's argument list to where the next link must start; -1 means no
            // closing bracket was found.
            pos = SkipArgs(src, argsFrom);
            if (pos < 0)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Walks like RouteArgs without collecting text. Returns the index just after the call's
    /// closing bracket, or -1 on an unterminated quote or when ArgScanLimit runs out.
    /// </summary>
    private static int SkipArgs(string src, int from)
    {
        int depth = 0;
        for (int i = from; i < src.Length && i - from < ArgScanLimit; i++)
        {
            char c = src[i];
            if (c is '"' or '\'' or '`')
            {
                int end = src.IndexOf(c, i + 1);
                if (end < 0)
                {
                    return -1;
                }

                i = end;
            }
            else if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}')
            {
                if (depth == 0)
                {
                    return i + 1;
                }

                depth--;
            }
        }

        return -1;
    }

    private static bool Has(NodeContext ctx, string needle)
        => ctx.PackageJson.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Suffix rules for common Node file names; unlike the Angular rules, these pass no Mandated
    /// argument.
    /// </summary>
    public IReadOnlyList<FileRoleRule> RoleFiles { get; } = new[]
    {
        new FileRoleRule(".controller", SymbolRole.Controller),
        new FileRoleRule(".service", SymbolRole.Service),
        new FileRoleRule(".middleware", SymbolRole.Middleware),
        new FileRoleRule(".model", SymbolRole.Entity),
        new FileRoleRule(".entity", SymbolRole.Entity),
        new FileRoleRule(".repository", SymbolRole.Repository),
        new FileRoleRule(".route", SymbolRole.Routing),
        new FileRoleRule(".routes", SymbolRole.Routing),
    };

    public FrameworkEntryPoints EntryPoints { get; } = new()
    {
        EntryFiles = new[] { "/app.js", "/app.ts", "/server.js", "/server.ts" },
    };
}
