/*
 * Detects a NestJS project from package.json and, on a deep scan, walks every non-test class
 * symbol to collect HTTP endpoints and middleware registrations. A class with @Controller supplies
 * a route prefix, which is joined with each verb decorator found on method symbols in the same
 * file. Arguments of @Use* decorators on those methods or on any class are recorded as middleware.
 * A class whose base type names a Nest middleware interface is registered under its own name. Both
 * output lists stop growing at Cap, and repeats are dropped through sets that last for one
 * Contribute call.
 */
using NorlaRix.Core.Models;
namespace NorlaRix.Core.Stacks.Node.Nest;

/// <summary>
/// NestJS: <c>@Get()/@Post()/…</c> decorators combined with the enclosing
/// <c>@Controller('prefix')</c>, <c>@UseGuards/@UseInterceptors/@UseFilters/@UsePipes</c>
/// middleware, <c>@Cron/@Interval/@OnEvent</c> entry points, and deps signals.
/// </summary>
internal sealed class NestModule : INodeModule
{
    /// <summary>
    /// Upper bound applied separately to the endpoint list (passed into RouteText.AddEndpoint) and
    /// to the middleware list in AddMiddleware.
    /// </summary>
    private const int Cap = 300;

    // Decorator name -> verb; uses/implements kinds.
    private static readonly Dictionary<string, string> Verbs = new(StringComparer.Ordinal)
    {
        ["Get"] = "GET", ["Post"] = "POST", ["Put"] = "PUT", ["Delete"] = "DELETE",
        ["Patch"] = "PATCH", ["Options"] = "OPTIONS", ["Head"] = "HEAD", ["All"] = "ANY",
    };
    /// <summary>
    /// Keyed by decorator name; each argument of a matching decorator becomes one middleware entry
    /// of the mapped kind.
    /// </summary>
    private static readonly Dictionary<string, string> UseKinds = new(StringComparer.Ordinal)
    {
        ["UseGuards"] = "guard", ["UseInterceptors"] = "interceptor",
        ["UseFilters"] = "filter", ["UsePipes"] = "pipe",
    };
    /// <summary>
    /// Keyed by the simple name of a base type, so a class implementing CanActivate is recorded as
    /// a guard under its own class name.
    /// </summary>
    private static readonly Dictionary<string, string> ImplementsKinds = new(StringComparer.Ordinal)
    {
        ["NestMiddleware"] = "middleware", ["CanActivate"] = "guard",
        ["NestInterceptor"] = "interceptor", ["ExceptionFilter"] = "filter",
        ["PipeTransform"] = "pipe",
    };

    private static readonly DepSignal[] Signals = new[]
    {
        new DepSignal("\"@nestjs/core\"", ProjectSurface.ApiServer, "NestJS"),
        new DepSignal("\"@nestjs/schedule\"", ProjectSurface.Jobs),
    };

    public bool Matches(NodeContext ctx) =>
        ctx.PackageJson.Contains("\"@nestjs/core\"", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// File name suffixes mapped to symbol roles: guard, interceptor, filter and middleware files
    /// share the Middleware role, and pipes count as helpers.
    /// </summary>
    public IReadOnlyList<FileRoleRule> RoleFiles { get; } = new FileRoleRule[]
    {
        new(".controller.ts", SymbolRole.Controller), new(".service.ts", SymbolRole.Service),
        new(".module.ts", SymbolRole.Lifecycle), new(".guard.ts", SymbolRole.Middleware),
        new(".interceptor.ts", SymbolRole.Middleware), new(".filter.ts", SymbolRole.Middleware),
        new(".middleware.ts", SymbolRole.Middleware), new(".pipe.ts", SymbolRole.Helper),
        new(".entity.ts", SymbolRole.Entity), new(".repository.ts", SymbolRole.Repository),
    };

    /// <summary>
    /// Holds every key of Verbs plus the scheduling, event, messaging and queue-processor decorator
    /// names.
    /// </summary>
    public IReadOnlyCollection<string> DispatchedMarkers { get; } = new[]
    {
        "Get", "Post", "Put", "Delete", "Patch", "Options", "Head", "All",
        "Cron", "Interval", "Timeout", "OnEvent", "MessagePattern", "EventPattern",
        "SubscribeMessage", "Process", "Processor",
    };

    public void Contribute(NodeContext ctx, NodeModuleResult r)
    {
        // Dependency surfaces are recorded on every scan; the symbol walk below runs only when
        // ctx.Deep is set.
        StackSignal.EvalDeps(r.Surfaces, ctx.PackageJson, Signals, Confidence.High);
        if (!ctx.Deep) return;

        // Route keys compare ordinally, but middleware keys ignore case, so AuthGuard and
        // authGuard of the same kind count once.
        var routes = new HashSet<string>(StringComparer.Ordinal);
        var middlewareSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var controller in ctx.Types.Where(t =>
            t.Kind == SymbolKind.Class && !TestFiles.IsTest(t.FilePath)))
        {
            // Only the first @Controller decorator on a class is read.
            var cd = controller.Decorators.FirstOrDefault(d => d.Name == "Controller");
            if (cd != null)
            {
                // The prefix comes from @Controller('users'), else from a named path value, else
                // empty so method paths stand alone.
                var prefix = cd.PositionalString ?? cd.NamedStrings("path").FirstOrDefault() ?? string.Empty;
                // Methods are tied to the controller by file path alone.
                var methods = ctx.Types.Where(t => t.Kind == SymbolKind.Method
                    && t.FilePath == controller.FilePath);
                foreach (var method in methods)
                {
                    foreach (var d in method.Decorators)
                    {
                        // Example: @Controller('users') with @Get(':id') on findOne gives a GET
                        // endpoint on RouteText.Combine("users", ":id") named
                        // UsersController.findOne; @All maps to ANY.
                        if (Verbs.TryGetValue(d.Name, out var verb))
                            RouteText.AddEndpoint(r.Endpoints, routes, Cap, verb,
                                RouteText.Combine(prefix, d.PositionalString ?? string.Empty),
                                controller.Name + "." + method.Name, method.FilePath,
                                EndpointOrigin.Handler);
                        else if (UseKinds.TryGetValue(d.Name, out var kind))
                            foreach (var mw in d.Args) AddMiddleware(r.Middleware,
                                middlewareSeen, mw, kind, method.FilePath);
                    }
                }
            }

            // @UseGuards(…)/@UseInterceptors(…) on the controller class.
            foreach (var d in controller.Decorators)
                if (UseKinds.TryGetValue(d.Name, out var kind))
                    foreach (var mw in d.Args) AddMiddleware(r.Middleware, middlewareSeen, mw,
                        kind, controller.FilePath);

            // `implements NestMiddleware` / `CanActivate` / `NestInterceptor` / … — global
            // (app.use()/useGlobal*) registrations that don't appear as provider tokens.
            foreach (var b in controller.BaseTypes)
                if (ImplementsKinds.TryGetValue(RouteText.SimpleName(b), out var kind))
                    AddMiddleware(r.Middleware, middlewareSeen, controller.Name, kind,
                        controller.FilePath);
        }
    }

    /// <summary>Add a middleware registration, deduped per (name, kind) so a `providers:
    /// [A, B]` decorator doesn't double-count when both the UseGuards sweep and the
    /// implements sweep see the same class.</summary>
    private static void AddMiddleware(List<MiddlewareInfo> into, HashSet<string> seen,
        string name, string kind, string? sourceFile)
    {
        // Skips empty names, stops once Cap entries exist, and drops a repeat of the same name and
        // kind; the same name under another kind is kept.
        if (name.Length == 0 || into.Count >= Cap || !seen.Add(name + "|" + kind)) return;
        into.Add(new MiddlewareInfo(name, kind, "NestJS", sourceFile));
    }

}
