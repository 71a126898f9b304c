/*
 * Detects ASP.NET Core and Blazor projects and reports their surfaces, HTTP endpoints and pipeline
 * components into a CSharpModuleResult. Matches accepts on manifest text or any .razor or .cshtml
 * file, and falls back to a controller-shaped type only in deep mode. Contribute first scores
 * dependency signals and view files, then stops unless ctx.Deep is set. In deep mode it collects
 * controllers, hands them to AspNetRoutes for attribute and minimal-API routes, and records
 * middleware and filters through one shared name set.
 */
using System.Text.RegularExpressions;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.CSharp.AspNetCore;

/// <summary>
/// ASP.NET Core / Blazor: endpoint routes are visible by construction as controller
/// attributes or minimal-API MapGet/MapPost calls, and the handler is named right there.
/// </summary>
internal sealed class AspNetCoreModule : ICSharpModule
{
    /// <summary>
    /// Captures the leading identifier of the generic argument, so
    /// app.UseMiddleware&lt;RequestTimingMiddleware&gt;() yields RequestTimingMiddleware, with
    /// whitespace allowed around the angle bracket.
    /// </summary>
    private static readonly Regex UseMiddleware =
        new(@"\.UseMiddleware\s*<\s*([A-Za-z_]\w*)", RegexOptions.Compiled);

    /// <summary>
    /// Each entry pairs a lowercase manifest fragment with the surface it implies and an optional
    /// framework label, and Contribute scores the whole table at high confidence.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("microsoft.aspnetcore.components.webassembly", ProjectSurface.WebUi, "Blazor WASM"),
        new("microsoft.aspnetcore.components", ProjectSurface.WebUi, "Blazor"),
        new("grpc.aspnetcore", ProjectSurface.ApiServer, "gRPC"),
        new("microsoft.aspnetcore.signalr", ProjectSurface.ApiServer, "SignalR"),
        new("hotchocolate", ProjectSurface.ApiServer, "Hot Chocolate"),
        new("fastendpoints", ProjectSurface.ApiServer, "FastEndpoints"),
        new("swashbuckle", ProjectSurface.ApiServer),
        // "Sdk" alone would match Microsoft.NET.Sdk.Maui.
        new("microsoft.net.sdk.web", ProjectSurface.ApiServer, "ASP.NET Core"),
        new("sdk.web", ProjectSurface.ApiServer, "ASP.NET Core"),
        new("microsoft.aspnetcore", ProjectSurface.ApiServer, "ASP.NET Core"),
    ];

    public IReadOnlyCollection<string> DispatchedMarkers { get; } =
    [
        "HttpGet", "HttpPost", "HttpPut", "HttpDelete", "HttpPatch",
        "HttpHead", "HttpOptions", "Route", "ApiController",
        "JSInvokable", "HubMethodName",
    ];

    // Controllers, hubs and pages are client-initiated entrypoints.
    public InfraSeams Seams { get; } = new()
    {
        ApiBases = ["ControllerBase", "Controller", "Hub"],
        ApiAnnotations = ["ApiController", "Route"],
        UiBases = ["ComponentBase", "PageModel"],
        AuthAnnotations = ["Authorize"],
        AuthBases = ["IdentityUser"],
        AuthTypes = ["SignInManager", "UserManager", "RoleManager"],
    };

    public bool Matches(CSharpContext ctx)
    {
        // One manifest fragment, compared case-insensitively, or a single .razor or .cshtml file
        // is enough to claim the project.
        bool web = ctx.Manifest.Contains("microsoft.aspnetcore", StringComparison.OrdinalIgnoreCase)
                   || ctx.Manifest.Contains("sdk.web", StringComparison.OrdinalIgnoreCase)
                   || ctx.Manifest.Contains("hotchocolate", StringComparison.OrdinalIgnoreCase)
                   || ctx.Manifest.Contains("fastendpoints", StringComparison.OrdinalIgnoreCase)
                   || ctx.Scan.Any("*.razor") || ctx.Scan.Any("*.cshtml");
        if (!web)
        {
            // Without that evidence the module still matches in deep mode when some type looks
            // like a controller, so a project with ASP.NET types alone is not missed.
            return ctx.Deep && ctx.Types.Any(IsController);
        }

        return true;
    }

    public void Contribute(CSharpContext ctx, CSharpModuleResult r)
    {
        StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

        if (ctx.Scan.Any("*.razor"))
        {
            r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".razor components");
            r.Surfaces.Framework("Blazor");
        }

        if (ctx.Scan.Any("*.cshtml"))
        {
            r.Surfaces.Add(ProjectSurface.WebUi, Confidence.Medium, ".cshtml views");
        }

        // Everything below reads type shapes and call sites, so shallow runs stop after the
        // dependency and file-extension checks.
        if (!ctx.Deep)
        {
            return;
        }

        List<TypeShape> controllers = ctx.Types.Where(IsController).ToList();
        if (controllers.Count > 0)
        {
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High, ": ControllerBase / [ApiController]");
        }

        if (StackSignal.AnyBase(ctx.Types, "ComponentBase", "LayoutComponentBase", "PageModel"))
        {
            r.Surfaces.Add(ProjectSurface.WebUi, Confidence.High, ": ComponentBase / PageModel");
        }

        List<Endpoint> endpoints = AspNetRoutes.Extract(controllers, ctx.Types).ToList();
        endpoints.AddRange(AspNetRoutes.MinimalApi(ctx.CallSites));
        r.Endpoints.AddRange(endpoints);
        if (endpoints.Count > 0)
        {
            r.Surfaces.Add(ProjectSurface.ApiServer, Confidence.High,
                $"{endpoints.Count} endpoint{(endpoints.Count == 1 ? string.Empty : "s")}");
        }

        // Ordinal set of simple names shared by both middleware passes. Declared types are added
        // first, so a class that is also registered through UseMiddleware keeps its declared role
        // and its own file path.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (TypeShape t in ctx.Types)
        {
            string? role = PipelineRole(t);
            if (role is not null && seen.Add(t.Name))
            {
                r.Middleware.Add(new MiddlewareInfo(t.Name, role, "ASP.NET", t.FilePath));
            }
        }

        // Reads every Program.cs and then every Startup.cs the scan yields, and records each
        // UseMiddleware argument not seen before against that file.
        foreach ((string path, string content) in ctx.Scan.ReadEach("Program.cs").Concat(ctx.Scan.ReadEach("Startup.cs")))
        {
            foreach (Match m in UseMiddleware.Matches(content))
            {
                if (seen.Add(m.Groups[1].Value))
                {
                    r.Middleware.Add(new MiddlewareInfo(m.Groups[1].Value, "middleware", "ASP.NET", path));
                }
            }
        }
    }

    private static string? PipelineRole(TypeShape t)
    {
        // Middleware is tested before filters, so a type that ends in Middleware but also
        // implements a filter interface counts as middleware. The suffix check is case-sensitive.
        if (HasBase(t, "IMiddleware") || t.Name.EndsWith("Middleware", StringComparison.Ordinal))
        {
            return "middleware";
        }

        if (HasBase(t, "IActionFilter", "IAsyncActionFilter", "IAuthorizationFilter",
                "IAsyncAuthorizationFilter", "IExceptionFilter", "IAsyncExceptionFilter",
                "IResultFilter", "IAsyncResultFilter", "IPageFilter", "IAsyncPageFilter",
                "ActionFilterAttribute", "ExceptionFilterAttribute", "ResultFilterAttribute"))
        {
            return "filter";
        }

        return null;
    }

    private static bool HasBase(TypeShape t, params string[] names) =>
        t.BaseTypes.Any(b => names.Contains(SimpleBase(b)));

    /// <summary>
    /// Reduces a written base type to its bare name. The generic part is cut first so that dots
    /// inside type arguments are ignored, then the namespace:
    /// Microsoft.AspNetCore.Mvc.Filters.IAsyncActionFilter gives IAsyncActionFilter, and
    /// Ns.Filter&lt;Other.T&gt; gives Filter.
    /// </summary>
    private static string SimpleBase(string written)
    {
        string s = written;
        int lt = s.IndexOf('<');
        if (lt >= 0)
        {
            s = s.Substring(0, lt);
        }

        int dot = s.LastIndexOf('.');
        return (dot < 0 ? s : s.Substring(dot + 1, s.Length - (dot + 1))).Trim();
    }

    /// <summary>A controller: deriving a controller or hub base, or carrying [ApiController] / [Route].</summary>
    private static bool IsController(TypeShape t) =>
        t.BaseTypes.Any(b => b.StartsWith("ControllerBase", StringComparison.Ordinal)
                             || b.StartsWith("Controller", StringComparison.Ordinal)
                             || b.StartsWith("Hub", StringComparison.Ordinal))
        || t.Annotations.Any(a => a == "ApiController" || a == "Route");
}
